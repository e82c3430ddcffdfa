namespace Aras.QueryBuilder
{
    /// <summary>
    /// An operand that reads a property of a query item.
    /// </summary>
    public sealed class Property : Value
    {
        public Property(QueryItemProperty queryItemProperty)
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
