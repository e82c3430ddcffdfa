/*
 * Immutable record of one change to an item: the item and item type ids, the action name, and two
 * sets of user identity ids, the second mapping each id to an IdentityGrant. Record equality
 * compares all five properties, and it compares the two collections by reference.
 */
using System.Collections.Generic;
using Aras.Server.Security;

namespace Aras.Server.Core.ChangeTracker
{
    internal sealed record ItemChange
    {
        internal ItemChange(string itemId, string itemTypeId, string action,
            IReadOnlyCollection<string> userIdentityInitialIds, IReadOnlyDictionary<string, IdentityGrant> userIdentityGrantedIds)
        {
            ItemId = itemId;
            ItemTypeId = itemTypeId;
            Action = action;
            UserIdentityInitialIds = userIdentityInitialIds;
            UserIdentityGrantedIds = userIdentityGrantedIds;
        }

        internal string ItemId { get; }

        internal string ItemTypeId { get; }

        internal string Action { get; }

        internal IReadOnlyCollection<string> UserIdentityInitialIds { get; }

        internal IReadOnlyDictionary<string, IdentityGrant> UserIdentityGrantedIds { get; }
    }
}
