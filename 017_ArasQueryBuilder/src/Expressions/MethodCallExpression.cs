/*
 * Holds a function call as a dotted name and an argument list.
 */
using System.Collections.Generic;

namespace Aras.QueryBuilder
{
    /// <summary>
    /// A call of a named function (for example MacPolicy.CurrentUser.IsMemberOf) with its
    /// arguments.
    /// </summary>
    public sealed class MethodCallExpression : Expression
    {
        public MethodCallExpression(MultiPartIdentifier methodName, IList<Value> parameters)
        {
            MethodName = methodName;
            Parameters = parameters;
        }

        public MultiPartIdentifier MethodName { get; }

        public IList<Value> Parameters { get; }

        /// <summary>
        /// Only the parameters are walked, in list order. MethodName is not a node, so a visitor
        /// reads it from this expression. With no parameters, just the node is visited.
        /// </summary>
        public override void Accept(ExpressionVisitor visitor)
        {
            foreach (var parameter in Parameters)
            {
                parameter.Accept(visitor);
            }

            visitor.Visit(this);
        }
    }
}
