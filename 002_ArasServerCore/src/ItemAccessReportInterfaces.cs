/*
 * A factory picks section builders for an item, and the generator combines the item and those
 * builders into one report. Each builder has two steps: build its section from an item, then apply
 * that section to a report.
 */
using System.Collections.Generic;
using Aras.IOM;
using ItemAccessReportModel = Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models.ItemAccessReport;

namespace Aras.Server.Core
{
	internal interface IItemAccessReportGenerator
	{
		ItemAccessReportModel GenerateReport(Item item, IEnumerable<IItemAccessReportSectionBuilder> sectionBuilders);
	}

	internal interface IItemAccessReportSectionBuilder
	{
		void BuildReportSection(Item item);

		void ApplySectionToReport(ItemAccessReportModel report);
	}

	internal interface IItemAccessReportSectionBuilderFactory
	{
		IEnumerable<IItemAccessReportSectionBuilder> GetItemAccessReportSectionBuildersByItem(Item item);
	}
}
