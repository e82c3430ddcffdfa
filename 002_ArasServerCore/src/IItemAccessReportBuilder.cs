/*
 * Builds each section of an item access report from an item; GetReport then combines whatever
 * sections have been built.
 */
using Aras.IOM;
using Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models;

namespace Aras.Server.Core
{
	internal interface IItemAccessReportBuilder
	{
		void BuildItemSection(Item item);

		void BuildActivePermissionSection(Item item);

		void BuildActiveDacPermissionSection(Item item);

		void BuildActiveMacPermissionSection(Item item);

		void BuildItemMethodsSection(Item item);

		ItemAccessReport GetReport();
	}
}
