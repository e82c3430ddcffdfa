namespace Aras.QueryBuilder
{
    /// <summary>
    /// One qry_QueryReference: joins a child query item to its parent under an optional condition.
    /// The reference to the root query item has no parent.
    /// </summary>
    public sealed class QueryReference
    {
        public string RefId { get; set; }

        public QueryItem ParentQueryItem { get; set; }

        public QueryItem ChildQueryItem { get; set; }

        /// <summary>
        /// The parsed filter_xml of the reference; null when it has none.
        /// </summary>
        public Expression Condition { get; set; }

        /// <summary>
        /// True when the child item refers to the parent item (for example by its related_id)
        /// rather than the parent to the child.
        /// </summary>
        public bool IsReferencingItem { get; set; }
    }
}
