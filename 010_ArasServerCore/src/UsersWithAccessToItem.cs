/*
 * Records, for one item id, the set of user ids that hold each permission type; the map starts
 * empty.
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
