namespace Aras.QueryBuilder
{
    /// <summary>
    /// A parsed qry_QueryDefinition, reached from its root query item.
    /// </summary>
    public sealed class QueryDefinition
    {
        public QueryDefinition(QueryItem queryItem)
        {
            QueryItem = queryItem;
        }

        /// <summary>
        /// The root query item.
        /// </summary>
        public QueryItem QueryItem { get; }

        /// <summary>
        /// Visits the query items depth first, each child query item and the reference leading to
        /// it before its parent, then the definition itself.
        /// </summary>
        public void Accept(QueryDefinitionVisitor visitor)
        {
            Accept(QueryItem, visitor);
            visitor.Visit(this);
        }

        private static void Accept(QueryItem queryItem, QueryDefinitionVisitor visitor)
        {
            foreach (var reference in queryItem.OutgoingReferences)
            {
                Accept(reference.ChildQueryItem, visitor);
                visitor.Visit(reference);
            }

            visitor.Visit(queryItem);
        }
    }
}
