/*
 * Implements every Visit overload as a no-op. A visitor that cares about only a few node kinds
 * derives from this and overrides just those, and all other nodes pass through the walk without
 * effect.
 */
namespace Aras.QueryBuilder
{
    /// <summary>
    /// A visitor that does nothing for any node; subclasses override only the nodes they look at.
    /// </summary>
    public class ExpressionVisitorEmpty : ExpressionVisitor
    {
        public override void Visit(InExpression expression)
        {
        }

        public override void Visit(Constant constant)
        {
        }

        public override void Visit(Count value)
        {
        }

        /// <summary>
        /// Overrides need not recurse: NotExpression.Accept has already walked the inner expression
        /// before this runs.
        /// </summary>
        public override void Visit(NotExpression expression)
        {
        }

        /// <summary>
        /// The same holds for groups: GroupExpression.AcceptOperands has visited every joined
        /// expression before AndExpression and OrExpression reach their overloads.
        /// </summary>
        public override void Visit(AndExpression expression)
        {
        }

        public override void Visit(OrExpression expression)
        {
        }

        public override void Visit(EqualExpression expression)
        {
        }

        public override void Visit(NotEqualExpression expression)
        {
        }

        public override void Visit(GreaterExpression expression)
        {
        }

        public override void Visit(GreaterOrEqualExpression expression)
        {
        }

        public override void Visit(LessExpression expression)
        {
        }

        public override void Visit(LessOrEqualExpression expression)
        {
        }

        public override void Visit(LikeExpression expression)
        {
        }

        public override void Visit(TrueExpression expression)
        {
        }

        public override void Visit(FalseExpression expression)
        {
        }

        public override void Visit(NullExpression expression)
        {
        }

        public override void Visit(ExistsExpression expression)
        {
        }

        /// <summary>
        /// An override that needs the called function reads expression.MethodName, which the walk
        /// itself never visits.
        /// </summary>
        public override void Visit(MethodCallExpression expression)
        {
        }

        public override void Visit(Property property)
        {
        }

        public override void Visit(Variable value)
        {
        }

        public override void Visit(Any value)
        {
        }

        public override void Visit(All value)
        {
        }
    }
}
