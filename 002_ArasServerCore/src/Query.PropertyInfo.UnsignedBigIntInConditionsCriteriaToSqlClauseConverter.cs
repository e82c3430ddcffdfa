/*
 * Builds the SQL for an in or not in condition on an unsigned BigInt column. The comma-separated
 * criteria value is split, and each item is trimmed and converted to bytes. One command parameter
 * is made per item through the parameter factory. The parameter names are joined with commas and
 * passed through the where clause validator, and the result is placed after the column and sign.
 */
namespace Aras.Server.Core {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using Aras.Server.Core.Abstractions.Internal;

    /// <summary>
    /// <inheritdoc cref="IConditionCriteriaToSqlClauseConverter" />
    /// <para>
    ///   Unsigned BigInt implementation of <see cref="IConditionCriteriaToSqlClauseConverter" />
    ///   for '[not] in' condition.
    /// </para>
    /// </summary>
    internal class UnsignedBigIntInConditionsCriteriaToSqlClauseConverter : IConditionCriteriaToSqlClauseConverter {
        private readonly InnovatorDataType _propertyDataType;

        private readonly IConditionParameterFactory _parameterFactory;

        private readonly IPropertyValueToDbParameterValueConverter<byte[]>
            _propertyValueToDbParameterValueConverter;

        /// <summary>
        /// Used only to validate and escape the joined parameter name list.
        /// </summary>
        private readonly IWhereClauseValidator _whereClauseValidator;

        /// <summary>
        ///   Initializes a new instance of the
        ///   <see cref="UnsignedBigIntInConditionsCriteriaToSqlClauseConverter" /> class.
        /// </summary>
        /// <param name="propertyDataType">
        ///   Type of property data in database.
        /// </param>
        /// <param name="parameterFactory">
        ///   Parameter factory which is used to generate particular parameter.
        /// </param>
        /// <param name="propertyValueToDbParameterValueConverter">
        ///   Converter which converts value from property criteria to database value.
        /// </param>
        internal UnsignedBigIntInConditionsCriteriaToSqlClauseConverter(
            InnovatorDataType propertyDataType,
            IConditionParameterFactory parameterFactory,
            IPropertyValueToDbParameterValueConverter<byte[]> propertyValueToDbParameterValueConverter,
            IWhereClauseValidator whereClauseValidator) {
            _propertyDataType = propertyDataType;
            _parameterFactory = parameterFactory;
            _propertyValueToDbParameterValueConverter = propertyValueToDbParameterValueConverter;
            _whereClauseValidator = whereClauseValidator;
        }

        /// <inheritdoc />
        public bool IsHandle(string condition) {
            // Matching ignores case, so "IN" and "Not In" are also handled. The sign written into
            // the SQL comes from the caller, not from this check.
            return String.Equals(condition, "in", StringComparison.OrdinalIgnoreCase)
                || String.Equals(condition, "not in", StringComparison.OrdinalIgnoreCase);
        }

        /// <inheritdoc />
        public string Convert(string columnName, string conditionSign, string value) {
            // Every comma splits the value, and each item is trimmed before conversion. With the
            // default value converter, an item that is not a valid number raises
            // InnovatorServerException naming the value and the property.
            var dbCmdParamValues = value
                .Split(',')
                .Select(val => val.Trim())
                .Select(_propertyValueToDbParameterValueConverter.Convert);
            // Both sequences are lazy. The values are converted and the parameters created only
            // when String.Join enumerates the names in GenerateSqlClause.
            var dbCmdParamName = GenerateParameters(dbCmdParamValues)
                .Select(dbParam => dbParam.Name);

            return GenerateSqlClause(columnName, conditionSign, dbCmdParamName);
        }

        private string GenerateSqlClause(
            string columnName,
            string conditionSign,
            IEnumerable<string> dbCmdParamName) {
            // Example: the value "5, 7" gives two parameters. If the factory names them A and B,
            // the validator receives "A, B", and the result is the column, the sign, then whatever
            // the validator returns.
            var parameterString = String.Join(", ", dbCmdParamName);
            var template = "{0} {1} "
                + _whereClauseValidator.ValidateAndEscapeInCondition(parameterString);

            return String.Format(CultureInfo.InvariantCulture, template, columnName, conditionSign);
        }

        private IEnumerable<InnovatorDBCommandParameter> GenerateParameters(
            IEnumerable<byte[]> dbCmdParamValues) {
            return dbCmdParamValues
                .Select(dbCmdParamValue => _parameterFactory.Create(_propertyDataType, dbCmdParamValue));
        }
    }
}
