/*
 * Declares one abstract Visit overload for each condition node and value type. Each node's Accept
 * passes itself, and overload resolution on its static type picks the matching method, so no type
 * tests are needed. Adding a node type means adding an overload here, which every subclass,
 * ExpressionVisitorEmpty included, must then implement.
 */
namespace Aras.QueryBuilder
{
    /// <summary>
    /// Visits the nodes of a condition. Expression.Accept calls it for the operands of a node
    /// before the node itself.
    /// </summary>
    public abstract class ExpressionVisitor
    {
        public abstract void Visit(InExpression expression);

        public abstract void Visit(Constant constant);

        public abstract void Visit(Count value);

        public abstract void Visit(NotExpression expression);

        public abstract void Visit(AndExpression expression);

        public abstract void Visit(OrExpression expression);

        public abstract void Visit(EqualExpression expression);

        public abstract void Visit(NotEqualExpression expression);

        public abstract void Visit(GreaterExpression expression);

        public abstract void Visit(GreaterOrEqualExpression expression);

        public abstract void Visit(LessExpression expression);

        public abstract void Visit(LessOrEqualExpression expression);

        public abstract void Visit(LikeExpression expression);

        /// <summary>
        /// TrueExpression and FalseExpression have no operands, so their Accept makes this call and
        /// nothing else.
        /// </summary>
        public abstract void Visit(TrueExpression expression);

        public abstract void Visit(FalseExpression expression);

        public abstract void Visit(NullExpression expression);

        public abstract void Visit(ExistsExpression expression);

        public abstract void Visit(MethodCallExpression expression);

        public abstract void Visit(Property property);

        public abstract void Visit(Variable value);

        public abstract void Visit(Any value);

        public abstract void Visit(All value);
    }
}
