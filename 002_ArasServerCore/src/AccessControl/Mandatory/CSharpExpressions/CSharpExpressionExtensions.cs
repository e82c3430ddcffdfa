using System;
using System.Linq.Expressions;

namespace Aras.Server.Core.AccessControl.Mandatory.CSharpExpressions
{
    internal static class CSharpExpressionExtensions
    {
        /// <summary>
        /// Returns an expression that represents the following because .NET expressions don't include the C# null propagation operator:
        /// <code>
        /// return operand is null ? (bool?)null : elseExpression;
        /// </code>
        /// Specifically, if the operand is a string or nullable type, the expression determines whether it is null at runtime.
        /// If it is NULL, the expression returns a bool?(NULL) instead of evaluating the elseExpression
        /// </summary>
        internal static Expression GetNullIfOperandIsNullExpression(
            this Expression operand,
            Expression elseExpression)
        {
            // Only strings and Nullable<T> can hold null; for other value types the check is
            // skipped and elseExpression is returned unchanged.
            if (operand.Type == typeof(string) || Nullable.GetUnderlyingType(operand.Type) != null)
            {
                // The null constant is typed as operand.Type so Equal compares matching types;
                // elseExpression must be bool? for Condition to accept both branches.
                return Expression.Condition(
                    Expression.Equal(operand, Expression.Constant(null, operand.Type)),
                    Expression.Constant(null, typeof(bool?)),
                    elseExpression);
            }

            return elseExpression;
        }
    }
}
