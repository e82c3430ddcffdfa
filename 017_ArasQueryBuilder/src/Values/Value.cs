namespace Aras.QueryBuilder
{
    /// <summary>
    /// An operand of a condition: a constant, a property of a query item, a variable or an
    /// aggregate over a property.
    /// </summary>
    public abstract class Value
    {
        public abstract void Accept(ExpressionVisitor visitor);
    }
}
