/*
 * Holds the access flags of one row, read from the current row of a data set. A cached copy
 * depends on two ids: the row's own id and its related id.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core
{
	using System;

	[Serializable()]
	internal class AccessInfo : Aras.IOME.ICacheable
	{
		internal String Id { get; }
		internal String RelatedId { get; }
		internal Boolean CanGet { get; }
		internal Boolean CanUpdate { get; }
		internal Boolean CanDiscover { get; }
		internal Boolean CanChangeAccess { get; }
		internal Boolean CanDelete { get; }
		internal Boolean ShowPermissionsWarning { get; }

		internal AccessInfo(IInnovatorDataSet rs)
		{
			Id = rs.GetValue<string>("ID");
			RelatedId = rs.GetValue<string>("RELATED_ID");
			CanGet = Conversions.ToBoolean(rs["CAN_GET", false]);
			CanUpdate = Conversions.ToBoolean(rs["CAN_UPDATE", false]);
			CanDiscover = Conversions.ToBoolean(rs["CAN_DISCOVER", false]);
			// A null CAN_CHANGE_ACCESS is replaced before the check. A blank value short-circuits
			// to false without reaching ToBoolean.
			string canChangeAccessString = rs.GetValue<string>("CAN_CHANGE_ACCESS") ?? "0";
			CanChangeAccess = !string.IsNullOrWhiteSpace(canChangeAccessString)
			                  && Conversions.ToBoolean(canChangeAccessString);
			CanDelete = Conversions.ToBoolean(rs["CAN_DELETE", false]);
			ShowPermissionsWarning = Conversions.ToBoolean(rs["SHOW_PERMISSIONS_WARNING", false]);
		}

		public string[] GetGuidsItemDependsOn()
		{
			return new[] { Id, RelatedId };
		}
	}
}
