/*
 * Parses the value of a single-value comparison on a decimal property with Convert.ToDecimal under
 * the invariant culture, so '1.5' reads as 1.5 whatever the server locale. Parse errors are
 * rethrown as InnovatorServerException naming the value and the property. Other conditions use the
 * handling inherited from the integer builder.
 */
using System;
using System.Globalization;

namespace Aras.Server.Core
{
    internal class DecimalPropertyInfoSqlQueryBuilder : IntegerPropertyInfoSqlQueryBuilder
    {
        internal DecimalPropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo)
            : base(propertyInfo)
        { }

        protected override object GetDbParamValue(IInnovatorDatabase innovatorDatabase, String condition, String value, InnovatorDBCommandParameterCollection dbCmdParams)
        {
            // Condition names are compared case-sensitively.
            if (string.Equals(condition, "eq", StringComparison.Ordinal) ||
                string.Equals(condition, "ne", StringComparison.Ordinal) ||
                string.Equals(condition, "lt", StringComparison.Ordinal) ||
                string.Equals(condition, "le", StringComparison.Ordinal) ||
                string.Equals(condition, "gt", StringComparison.Ordinal) ||
                string.Equals(condition, "ge", StringComparison.Ordinal))
            {
                try
                {
                    // A null value string converts to 0 here instead of failing.
                    return Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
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
