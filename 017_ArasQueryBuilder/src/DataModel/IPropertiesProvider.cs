using System.Collections.Generic;

namespace Aras.QueryBuilder.DataModel
{
    /// <summary>
    /// Tells which properties a condition may use on a query item.
    /// </summary>
    public interface IPropertiesProvider
    {
        IReadOnlyCollection<QueryItemPropertyModel> GetAvailableProperties(QueryItemModel queryItemModel);
    }
}
