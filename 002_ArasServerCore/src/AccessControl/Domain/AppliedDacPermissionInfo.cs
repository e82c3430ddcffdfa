/*
 * Holds one applied permission as immutable strings: the departure item and its item type, the DAC
 * and DRF ids and names, the destination lifecycle state, and the subdomain permission id and
 * name. The constructor sets every value once, and nothing can change it afterwards.
 */
namespace Aras.Server.Core.AccessControl.Domain
{
	internal class AppliedDacPermissionInfo
	{
		internal string DepartureId { get; }

		internal string DepartureItemTypeId { get; }

		internal string DacId { get; }

		internal string DacName { get; }

		internal string DrfId { get; }

		internal string DrfName { get; }

		internal string DestinationLifecycleStateId { get; }

		internal string SubdomainPermissionId { get; }

		internal string SubdomainPermissionName { get; }

		internal AppliedDacPermissionInfo
		(
			string departureId,
			string departureItemTypeId,
			string dacId,
			string dacName,
			string drfId,
			string drfName,
			string destinationLifecycleStateId,
			string subdomainPermissionId,
			string subdomainPermissionName)
		{
			this.DepartureId = departureId;
			this.DepartureItemTypeId = departureItemTypeId;
			this.DacId = dacId;
			this.DacName = dacName;
			this.DrfId = drfId;
			this.DrfName = drfName;
			this.DestinationLifecycleStateId = destinationLifecycleStateId;
			this.SubdomainPermissionId = subdomainPermissionId;
			this.SubdomainPermissionName = subdomainPermissionName;
		}
	}
}
