/*
 * Carries one property that IPropertiesProvider.GetAvailableProperties returns for a query item,
 * as seven read-only values set once by the constructor. Nothing is checked or normalized, so null
 * or empty strings pass through as given.
 */
namespace Aras.QueryBuilder.DataModel
{
    /// <summary>
    /// One property available on a query item (a qry_QueryItemAvailableProperty).
    /// </summary>
    public sealed class QueryItemPropertyModel
    {
        public QueryItemPropertyModel(string id, string name, string label, string dataType, bool isXProperty, string refId, string queryItemRefId)
        {
            Id = id;
            Name = name;
            Label = label;
            DataType = dataType;
            IsXProperty = isXProperty;
            RefId = refId;
            QueryItemRefId = queryItemRefId;
        }

        public string Id { get; }

        public string Name { get; }

        public string Label { get; }

        public string DataType { get; }

        public bool IsXProperty { get; }

        public string RefId { get; }

        public string QueryItemRefId { get; }
    }
}
