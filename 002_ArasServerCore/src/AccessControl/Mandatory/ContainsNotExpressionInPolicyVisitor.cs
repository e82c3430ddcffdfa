/*
 * Walks a policy expression tree and raises a flag once any NotExpression is visited. The flag is
 * never reset, so each tree needs a fresh visitor.
 */
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal class ContainsNotExpressionInPolicyVisitor : ExpressionVisitorEmpty
    {
        public bool ContainsNotExpression { get; private set; }

        public override void Visit(NotExpression expression)
        {
            if (ContainsNotExpression)
            {
                return;
            }

            ContainsNotExpression = true;
        }
    }
}
