/*
 * Bundles a list of UserRecord entries, a property map and a set of identity IDs named
 * HasUserVisibilitiesIdentityIds. The constructor stores the given list and set without copying
 * them, and only ItemProperties can be replaced afterwards.
 */
using System.Collections.Generic;
using Aras.Server.Core.EnterpriseSearch;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal class ItemPropertiesWithPermissions
    {
        public List<UserRecord> UserRecords
        {
            get;
        }
        public IReadOnlyDictionary<string, object> ItemProperties { get; set; }
        public ISet<string> HasUserVisibilitiesIdentityIds { get; }

        public ItemPropertiesWithPermissions(
            List<UserRecord> userRecords,
            IReadOnlyDictionary<string, object> itemProperties,
            ISet<string> hasUserVisibilitiesIdentityIds)
        {
            UserRecords = userRecords;
            ItemProperties = itemProperties;
            HasUserVisibilitiesIdentityIds = hasUserVisibilitiesIdentityIds;
        }
    }
}
