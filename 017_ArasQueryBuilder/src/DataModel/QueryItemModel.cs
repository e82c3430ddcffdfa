namespace Aras.QueryBuilder.DataModel
{
    /// <summary>
    /// The item type and ref_id of a query item, as asked of an <see cref="IPropertiesProvider"/>.
    /// </summary>
    public sealed class QueryItemModel
    {
        public QueryItemModel(string itemTypeId, string refId)
        {
            ItemTypeId = itemTypeId;
            RefId = refId;
        }

        public string ItemTypeId { get; }

        public string RefId { get; }
    }
}
