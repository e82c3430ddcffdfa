/*
 * Offers a shorter GetItems that selects only id and keyed_name and requests no relationships.
 */
using System.Collections.Generic;
using Aras.IOM;

namespace Aras.Server.Core.GraphNavigation;

internal static class DataAccessLayerExtensions
{
    public static IReadOnlyCollection<Item> GetItems(
        this IDataAccessLayer dataAccessLayer,
        string itemType,
        string idList)
    {
        return dataAccessLayer.GetItems(itemType, idList, new[] { "id", "keyed_name" }, System.Array.Empty<string>());
    }
}
