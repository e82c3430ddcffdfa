/*
 * Builds the regular and team access entries for an item, which are then read back as one section.
 */
using Aras.IOM;
using Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models;

namespace Aras.Server.Core
{
	internal interface IActivePermissionSectionBuilder
	{
		void BuildTeamAccesses(Item item);

		void BuildRegularAccesses(Item item);

		ActivePermissionSection GetActivePermissionSection();
	}
}
