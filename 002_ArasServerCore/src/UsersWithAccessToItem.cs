/*
 * Holds the user ids for one item, grouped by permission type. The constructor is internal, so
 * only this assembly creates it; the permission map starts empty, and the holder fills it in.
 */
using System.Collections.Generic;
namespace Aras.Server.Core
{
    public sealed class UsersWithAccessToItem
    {
        internal UsersWithAccessToItem(string itemId)
        {
            ItemId = itemId;
            UserIdsByPermissionType = new Dictionary<PermissionType, ISet<string>>();
        }

        public string ItemId { get; }

        public IDictionary<PermissionType, ISet<string>> UserIdsByPermissionType { get; }
    }
}
