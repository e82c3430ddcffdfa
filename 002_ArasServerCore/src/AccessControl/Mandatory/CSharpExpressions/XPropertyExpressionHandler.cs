using System.Collections.Generic;
using System.Linq.Expressions;
using LinqExpression = System.Linq.Expressions.Expression;

namespace Aras.Server.Core.AccessControl.Mandatory.CSharpExpressions
{
    /// <summary>
    /// An xProperty that is not defined on an item has no value to compare: a condition on it is
    /// then unknown (null), as a comparison with a missing value is.
    /// </summary>
    internal class XPropertyExpressionHandler : IXPropertyExpressionHandler
    {
        /// <summary>
        /// getPropertyValueExpression is the read of the value, a call taking the xProperty values
        /// of the item and the xProperty name (possibly converted to the value type); the result is
        /// originalLambdaExpression when the name is among the values, else a null bool?.
        /// </summary>
        public LinqExpression HandleExpressionWithCheckXPropertyPresence(LinqExpression originalLambdaExpression, LinqExpression getPropertyValueExpression)
        {
            while (getPropertyValueExpression is UnaryExpression { NodeType: ExpressionType.Convert } convert)
            {
                getPropertyValueExpression = convert.Operand;
            }

            var getValue = (MethodCallExpression)getPropertyValueExpression;
            var isDefined = LinqExpression.Call(typeof(XPropertyExpressionHandler).GetMethod(nameof(IsDefined), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!,
                getValue.Arguments[0], getValue.Arguments[1]);

            return LinqExpression.Condition(isDefined,
                LinqExpression.Convert(originalLambdaExpression, typeof(bool?)),
                LinqExpression.Constant(null, typeof(bool?)));
        }

        private static bool IsDefined(IReadOnlyDictionary<string, object> xProperties, string name)
        {
            return xProperties != null && xProperties.ContainsKey(name);
        }
    }
}
