/*
 * Builds the active discretionary access control permissions of an item, which are then read back
 * as a sequence.
 */
using System.Collections.Generic;
using Aras.IOM;
using Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models;

namespace Aras.Server.Core
{
	internal interface IActiveDacPermissionsBuilder
	{
		void BuildDacPermissions(Item item);

		IEnumerable<ActiveDacPermission> GetActiveDacPermission();
	}
}
