namespace Aras.QueryBuilder
{
    /// <summary>
    /// A property of one query item, by name.
    /// </summary>
    public sealed class QueryItemProperty
    {
        public QueryItem QueryItem { get; set; }

        public string Name { get; set; }
    }
}
