namespace Aras.Server.Core {
    using System;
    using System.Globalization;

    /// <summary>
    /// <inheritdoc cref="IConditionCriteriaToSqlClauseConverter" />
    /// <para>
    ///   Unsigned BigInt implementation of <see cref="IConditionCriteriaToSqlClauseConverter" />
    ///   for 'IS NULL' and 'IS NOT NULL' condition.
    /// </para>
    /// </summary>
    internal class UnsignedBigIntIsNullConditionsCriteriaToSqlClauseConverter :
        IConditionCriteriaToSqlClauseConverter {
        /// <inheritdoc />
        public bool IsHandle(string condition) {
            return String.Equals(condition, "is null", StringComparison.OrdinalIgnoreCase)
                || String.Equals(condition, "is not null", StringComparison.OrdinalIgnoreCase);
        }

        /// <inheritdoc />
        public string Convert(string columnName, string conditionSign, string value) {
            // The value is ignored, and no parameter is created.
            return String.Format(CultureInfo.InvariantCulture, "{0} {1}", columnName, conditionSign);
        }
    }
}
