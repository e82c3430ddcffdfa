namespace Aras.QueryBuilder
{
    /// <summary>
    /// True when the value has any value at all.
    /// </summary>
    public sealed class ExistsExpression : Expression
    {
        public ExistsExpression(Value value)
        {
            Value = value;
        }

        public Value Value { get; }

        public override void Accept(ExpressionVisitor visitor)
        {
            Value.Accept(visitor);
            visitor.Visit(this);
        }
    }
}
