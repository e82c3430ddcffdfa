namespace Aras.Server.Core {
    using System;
    using System.Globalization;
    using System.Linq;

    using Aras.Server.Core.Abstractions.Internal;

    /// <summary>
    /// <inheritdoc cref="IConditionCriteriaToSqlClauseConverter" />
    /// <para>
    ///   Unsigned BigInt implementation of <see cref="IConditionCriteriaToSqlClauseConverter" />
    ///   for '[not] between' condition.
    /// </para>
    /// </summary>
    internal class UnsignedBigIntBetweenConditionsCriteriaToSqlClauseConverter : IConditionCriteriaToSqlClauseConverter {
        /// <summary>
        /// Data type passed to the parameter factory for both bounds, so both parameters share the
        /// column's type.
        /// </summary>
        private readonly InnovatorDataType _propertyDataType;

        private readonly IConditionParameterFactory _parameterFactory;

        private readonly IPropertyValueToDbParameterValueConverter<byte[]> _propertyValueToDbParameterValueConverter;

        /// <summary>
        ///   Initializes a new instance of the
        ///   <see cref="UnsignedBigIntBetweenConditionsCriteriaToSqlClauseConverter" /> class.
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
        internal UnsignedBigIntBetweenConditionsCriteriaToSqlClauseConverter(
            InnovatorDataType propertyDataType,
            IConditionParameterFactory parameterFactory,
            IPropertyValueToDbParameterValueConverter<byte[]> propertyValueToDbParameterValueConverter) {
            _propertyDataType = propertyDataType;
            _parameterFactory = parameterFactory;
            _propertyValueToDbParameterValueConverter = propertyValueToDbParameterValueConverter;
        }

        /// <inheritdoc />
        public bool IsHandle(string condition) {
            return String.Equals(condition, "between", StringComparison.OrdinalIgnoreCase)
                || String.Equals(condition, "not between", StringComparison.OrdinalIgnoreCase);
        }

        /// <inheritdoc />
        public string Convert(string columnName, string conditionSign, string value) {
            // Each bound is converted and validated before any SQL text is built, so an invalid
            // bound fails the whole clause.
            var dbCmdParamNames = GenerateParameters(value);

            // Puts the column and sign in slots 0 and 1, and the parameter names in slots 2 and 3.
            object[] templateParams = new object[] { columnName, conditionSign }.Concat(dbCmdParamNames).ToArray();

            return GenerateSqlClause(templateParams);
        }

        /// <summary>
        /// The template has exactly two bound slots. With fewer than two parameter names
        /// String.Format throws, and any names beyond the second are left out of the clause.
        /// </summary>
        private static string GenerateSqlClause(object[] templateParams) {
            return String.Format(CultureInfo.InvariantCulture, "{0} {1} {2} AND {3}", templateParams);
        }

        /// <summary>
        /// Upper-casing first lets "and", "And" and "AND" all act as the separator. For example, "5
        /// and 10" becomes "5 AND 10", which splits into "5" and "10" and yields two parameters.
        /// </summary>
        private string[] GenerateParameters(string value) {
            // RemoveEmptyEntries drops empty pieces such as the one from a leading "AND". Every
            // remaining piece goes through the byte converter, so a non-numeric piece throws
            // there.
            return value.ToUpperInvariant()
                .Split("AND", StringSplitOptions.RemoveEmptyEntries)
                .Select(val => val.Trim())
                .Select(_propertyValueToDbParameterValueConverter.Convert)
                .Select(dbValue => _parameterFactory.Create(_propertyDataType, dbValue))
                .Select(dbParam => dbParam.Name)
                .ToArray();
        }
    }
}
