/*
 * Parses the value of a single-value comparison on a float property as a double under the
 * invariant culture, and reports any failure as an InnovatorServerException naming the value and
 * the property. Other conditions fall through to the handling inherited from the integer builder.
 */
using System;
using System.Globalization;

namespace Aras.Server.Core
{
    internal class FloatPropertyInfoSqlQueryBuilder : IntegerPropertyInfoSqlQueryBuilder
    {
        internal FloatPropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo)
            : base(propertyInfo)
        { }

        protected override object GetDbParamValue(IInnovatorDatabase innovatorDatabase, String condition, String value, InnovatorDBCommandParameterCollection dbCmdParams)
        {
            if (string.Equals(condition, "eq", StringComparison.Ordinal) ||
                string.Equals(condition, "ne", StringComparison.Ordinal) ||
                string.Equals(condition, "lt", StringComparison.Ordinal) ||
                string.Equals(condition, "le", StringComparison.Ordinal) ||
                string.Equals(condition, "gt", StringComparison.Ordinal) ||
                string.Equals(condition, "ge", StringComparison.Ordinal))
            {
                try
                {
                    double result;
                    result = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                    if (Double.IsInfinity(result))
                    {
                        throw new OverflowException("Value was either too large or too small for a Double.");
                    }

                    return result;
                }
                catch (Exception e)
                {
                    throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, "Value " + value + " for " + this.PropertyInfo.Name + " is invalid (" + e.Message + ")");
                }
            }

            return base.GetDbParamValue(innovatorDatabase, condition, value, dbCmdParams);
        }
    }
}
