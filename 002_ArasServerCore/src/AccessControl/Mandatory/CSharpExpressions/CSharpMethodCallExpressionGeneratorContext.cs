using System.Collections.Generic;
using LinqExpression = System.Linq.Expressions.Expression;
using ParameterExpression = System.Linq.Expressions.ParameterExpression;

namespace Aras.Server.Core.AccessControl.Mandatory.CSharpExpressions
{
    /// <summary>
    /// What an <see cref="ICSharpMethodCallExpressionGenerator"/> is given to turn one method call
    /// of a policy condition into a C# expression: the call, the expressions already made for its
    /// arguments (in order) and the lambda parameters of the current item and the current user.
    /// </summary>
    internal sealed class CSharpMethodCallExpressionGeneratorContext
    {
        public CSharpMethodCallExpressionGeneratorContext(Aras.QueryBuilder.MethodCallExpression methodCall, IReadOnlyList<LinqExpression> arguments,
            ParameterExpression currentItem, ParameterExpression currentUser)
        {
            MethodCall = methodCall;
            Arguments = arguments;
            CurrentItem = currentItem;
            CurrentUser = currentUser;
        }

        public Aras.QueryBuilder.MethodCallExpression MethodCall { get; }

        public IReadOnlyList<LinqExpression> Arguments { get; }

        public ParameterExpression CurrentItem { get; }

        public ParameterExpression CurrentUser { get; }
    }
}
