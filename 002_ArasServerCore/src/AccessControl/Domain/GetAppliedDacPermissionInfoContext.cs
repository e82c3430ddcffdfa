/*
 * Bundles the input for a lookup of applied permissions: the destination lifecycle state id and
 * the UniDrInfo sequence to examine. Both are stored as given and are read-only.
 */
namespace Aras.Server.Core.AccessControl.Domain
{
    using System.Collections.Generic;

    internal class GetAppliedDacPermissionInfoContext
    {
        internal IEnumerable<UniDrInfo> UniDrInfos { get; }

        internal string DestinationLifecycleStateId { get; }

        public GetAppliedDacPermissionInfoContext(string destinationLifecycleStateId, IEnumerable<UniDrInfo> uniDrInfos)
        {
            this.DestinationLifecycleStateId = destinationLifecycleStateId;
            this.UniDrInfos = uniDrInfos;
        }
    }
}
