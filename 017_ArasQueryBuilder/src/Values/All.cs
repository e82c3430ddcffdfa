namespace Aras.QueryBuilder
{
    /// <summary>
    /// Stands for every one of the values of a multi-valued property in a comparison.
    /// </summary>
    public sealed class All : Value
    {
        public All(QueryItemProperty queryItemProperty)
        {
            QueryItemProperty = queryItemProperty;
        }

        public QueryItemProperty QueryItemProperty { get; }

        public string PropertyName => QueryItemProperty.Name;

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
