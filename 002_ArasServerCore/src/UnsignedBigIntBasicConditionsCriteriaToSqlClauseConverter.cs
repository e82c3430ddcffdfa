/*
 * Turns one basic comparison on an unsigned big integer property into SQL of the form "column sign
 * parameter". The value string is converted to bytes by the injected converter, and the factory
 * creates a parameter of the stored data type from those bytes. The parameter's name is then
 * placed to the right of the sign.
 */
using System.Globalization;

namespace Aras.Server.Core
{
    internal class UnsignedBigIntBasicConditionsCriteriaToSqlClauseConverter : IConditionCriteriaToSqlClauseConverter
    {
        private readonly InnovatorDataType _propertyDataType;

        private readonly IConditionParameterFactory _parameterFactory;

        private readonly IPropertyValueToDbParameterValueConverter<byte[]> _propertyValueToDbParameterValueConverter;

        internal UnsignedBigIntBasicConditionsCriteriaToSqlClauseConverter(InnovatorDataType propertyDataType, IConditionParameterFactory parameterFactory, IPropertyValueToDbParameterValueConverter<byte[]> propertyValueToDbParameterValueConverter)
        {
            this._propertyDataType = propertyDataType;
            this._parameterFactory = parameterFactory;
            this._propertyValueToDbParameterValueConverter = propertyValueToDbParameterValueConverter;
        }

        /// <summary>
        /// Accepts only the six comparison names, ignoring case. Convert does not call this check
        /// itself, so the sign it receives is whatever the caller resolved.
        /// </summary>
        public bool IsHandle(string condition)
        {
            return string.Equals(condition, "eq", System.StringComparison.OrdinalIgnoreCase)
                   || string.Equals(condition, "ne", System.StringComparison.OrdinalIgnoreCase)
                   || string.Equals(condition, "lt", System.StringComparison.OrdinalIgnoreCase)
                   || string.Equals(condition, "le", System.StringComparison.OrdinalIgnoreCase)
                   || string.Equals(condition, "gt", System.StringComparison.OrdinalIgnoreCase)
                   || string.Equals(condition, "ge", System.StringComparison.OrdinalIgnoreCase);
        }

        public string Convert(string columnName, string conditionSign, string value)
        {
            // The byte array, not the original string, becomes the parameter value; the
            // parameter's name is whatever the factory assigns.
            byte[] dbCmdParamValue = this._propertyValueToDbParameterValueConverter.Convert(value);
            string dbCmdParamName = GenerateParameter(dbCmdParamValue).Name;
            return GenerateSqlClause(columnName, conditionSign, dbCmdParamName);
        }

        private static string GenerateSqlClause(string columnName, string conditionSign, string dbCmdParamName)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", columnName, conditionSign, dbCmdParamName);
        }

        private InnovatorDBCommandParameter GenerateParameter(byte[] dbCmdParamValue)
        {
            return this._parameterFactory.Create(this._propertyDataType, dbCmdParamValue);
        }
    }
}
