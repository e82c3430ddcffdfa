using System;
using System.Globalization;
using Aras.QueryBuilder;
using LinqExpression = System.Linq.Expressions.Expression;

namespace Aras.Server.Core.AccessControl.Mandatory.CSharpExpressions
{
    /// <summary>
    /// Reads the text of a condition constant as the .NET type of the property it is compared
    /// with, so the comparison is made between values of one type.
    /// </summary>
    internal class ExpressionTypeConverter : IExpressionTypeConverter
    {
        /// <exception cref="FormatException">The constant is not a value of the type.</exception>
        /// <exception cref="NotSupportedException">The type is not one a property value has.</exception>
        public LinqExpression CastConstantExpressionToType(Type type, int? decimalScale, Constant constant, LinqExpression constantExpression)
        {
            var valueType = Nullable.GetUnderlyingType(type) ?? type;
            if (valueType == typeof(string))
            {
                return constantExpression;
            }

            var text = constant.Value;
            object value;
            if (valueType == typeof(int))
            {
                value = int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            else if (valueType == typeof(double))
            {
                value = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            else if (valueType == typeof(decimal))
            {
                var number = decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);
                value = decimalScale.HasValue ? Math.Round(number, decimalScale.Value) : number;
            }
            else if (valueType == typeof(bool))
            {
                // Boolean properties hold '1' or '0'.
                value = text switch
                {
                    "1" => true,
                    "0" => false,
                    _ => bool.Parse(text)
                };
            }
            else if (valueType == typeof(DateTime))
            {
                value = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None);
            }
            else
            {
                throw new NotSupportedException(FormattableString.Invariant($"Constants of type {type} are not supported."));
            }

            return LinqExpression.Constant(value, type);
        }
    }
}
