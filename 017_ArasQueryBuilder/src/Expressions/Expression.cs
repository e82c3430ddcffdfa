namespace Aras.QueryBuilder
{
    /// <summary>
    /// A node of a parsed condition. Accept walks the operands first and then the node itself, so a
    /// visitor sees each operand before the expression that holds it.
    /// </summary>
    public abstract class Expression
    {
        public abstract void Accept(ExpressionVisitor visitor);
    }
}
