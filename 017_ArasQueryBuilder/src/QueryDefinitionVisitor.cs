namespace Aras.QueryBuilder
{
    /// <summary>
    /// Visits the parts of a query definition; see <see cref="QueryDefinition.Accept"/> for the
    /// order.
    /// </summary>
    public abstract class QueryDefinitionVisitor
    {
        public abstract void Visit(QueryItem queryItem);

        public abstract void Visit(QueryReference queryReference);

        public abstract void Visit(QueryDefinition queryDefinition);
    }
}
