/*
 * Prepares the parameter value for integer criteria: pattern conditions get a LIKE pattern,
 * comparisons get a parsed 64-bit integer, and all other conditions go to the base builder.
 */
using System;
using System.Globalization;

namespace Aras.Server.Core
{
    internal class IntegerPropertyInfoSqlQueryBuilder : PropertyInfoSqlQueryBuilder
    {
        internal IntegerPropertyInfoSqlQueryBuilder(PropertyInfo propertyInfo) : base(propertyInfo) { }

        protected override object GetDbParamValue(IInnovatorDatabase innovatorDatabase, string condition, string value, InnovatorDBCommandParameterCollection dbCmdParams)
        {
            object associatedValue;
            // Conditions are matched ordinally, so "LIKE" or "EQ" in upper case fall through to
            // the base handling.
            if (string.Equals(condition, "like", StringComparison.Ordinal) || string.Equals(condition, "not like", StringComparison.Ordinal))
            {
                // The decimal separator is normalised first; backslashes are then doubled before
                // '_' is escaped, so the added escapes are not doubled again, and "1_2*" becomes
                // "1\_2%".
                value = value.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator);
                associatedValue = value.Replace("\\", "\\\\").Replace("*", "%").Replace("_", "\\_");
            }
            else if (
                  string.Equals(condition, "eq", StringComparison.Ordinal)
                  || string.Equals(condition, "ne", StringComparison.Ordinal)
                  || string.Equals(condition, "lt", StringComparison.Ordinal)
                  || string.Equals(condition, "le", StringComparison.Ordinal)
                  || string.Equals(condition, "gt", StringComparison.Ordinal)
                  || string.Equals(condition, "ge", StringComparison.Ordinal)
              )
            {
                try
                {
                    // A parse failure of any kind becomes a server fault naming the value and the
                    // property, with the original exception message kept in the text.
                    associatedValue = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                }
                catch (Exception e)
                {
                    throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, "Value " + value + " for " + this.PropertyInfo.Name + " is invalid (" + e.Message + ")");
                }
            }
            else
            {
                associatedValue = base.GetDbParamValue(innovatorDatabase, condition, value, dbCmdParams);
            }
            return associatedValue;
        }
    }
}
