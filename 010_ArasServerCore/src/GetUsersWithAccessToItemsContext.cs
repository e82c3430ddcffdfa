/*
 * Bundles the inputs for a users-with-access query: the item type, item ids, required permission,
 * a login filter and cache settings.
 */
using System.Collections.Generic;

namespace Aras.Server.Core;

public sealed class GetUsersWithAccessToItemsContext
{
    public string ItemTypeId { get; set; }
    public string ItemTypeName { get; set; }
    public IEnumerable<string> ItemIds { get; set; }
    public PermissionType PermissionType { get; set; }
    public bool ExcludeUsersUnableToLogin { get; set; }
    public CacheSettings CacheSettings { get; set; }
}
