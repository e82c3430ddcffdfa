/*
 * Adds an item's method rows, which are then read back as one section.
 */
using Aras.IOM;
using Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models;

namespace Aras.Server.Core
{
	internal interface IItemMethodSectionBuilder
	{
		void BuildItemMethodReportRow(Item item);

		ItemMethodSection GetItemMethodSection();
	}
}
