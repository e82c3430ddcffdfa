/*
 * Builds the SQL for an 'is' condition whose value must be null or not null, writing the keyword
 * itself rather than a parameter.
 */
namespace Aras.Server.Core
{
    using System;
    using System.Globalization;

    /// <summary>
    /// <inheritdoc cref="IConditionCriteriaToSqlClauseConverter" />
    /// <para>
    ///   Unsigned BigInt implementation of <see cref="IConditionCriteriaToSqlClauseConverter" />
    ///   for 'IS' condition.
    /// </para>
    /// </summary>
    internal class UnsignedBigIntIsConditionsCriteriaToSqlClauseConverter :
        IConditionCriteriaToSqlClauseConverter {
        /// <inheritdoc />
        public bool IsHandle(string condition) {
            return String.Equals(condition, "is", StringComparison.OrdinalIgnoreCase);
        }

        /// <inheritdoc />
        public string Convert(string columnName, string conditionSign, string value) {
            // The value is trimmed and compared ignoring case. For example, " Not Null " gives
            // "<column> <sign> NOT NULL".
            if (value.Trim().Equals("null", StringComparison.OrdinalIgnoreCase)) {
                return String.Format(
                    CultureInfo.InvariantCulture,
                    "{0} {1} {2}",
                    columnName,
                    conditionSign,
                    "NULL");
            }

            if (value.Trim().Equals("not null", StringComparison.OrdinalIgnoreCase)) {
                return String.Format(
                    CultureInfo.InvariantCulture,
                    "{0} {1} {2}",
                    columnName,
                    conditionSign,
                    "NOT NULL");
            }

            // Any other value, including an empty one, is rejected with
            // ArgumentOutOfRangeException.
            throw new ArgumentOutOfRangeException("value");
        }
    }
}
