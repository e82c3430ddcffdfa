namespace Aras.QueryBuilder
{
    /// <summary>
    /// The number of values of a multi-valued property.
    /// </summary>
    public sealed class Count : Value
    {
        public Count(QueryItemProperty queryItemProperty)
        {
            QueryItemProperty = queryItemProperty;
        }

        public QueryItemProperty QueryItemProperty { get; }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
