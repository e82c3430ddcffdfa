/*
 * Null test on one value; Accept visits the value before this node, so the value's own overload
 * runs first.
 */
namespace Aras.QueryBuilder
{
    /// <summary>
    /// True when the value is null.
    /// </summary>
    public sealed class NullExpression : Expression
    {
        public NullExpression(Value value)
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
