/*
 * Turns a criterion on an unsigned BigInt property into a SQL where-clause fragment. A value
 * converter turns criteria values into bytes. Each condition is handed to the first converter from
 * a converter factory that accepts it. Both dependencies can be injected and otherwise default to
 * the unsigned BigInt implementations.
 */
namespace Aras.Server.Core
{
    using System;
    using System.Linq;

    using Aras.Server.Core.Abstractions.Internal;

    /// <summary>
    /// <inheritdoc cref="PropertyInfoSqlQueryBuilder" />
    /// <para>Unsigned BigInt implementation of <see cref="PropertyInfoSqlQueryBuilder" />.</para>
    /// </summary>
    internal class UnsignedBigIntPropertyInfoSqlQueryBuilder : PropertyInfoSqlQueryBuilder {
        private readonly IPropertyValueToDbParameterValueConverter<byte[]>
            _propertyValueToDbParameterValueConverter;

        private readonly IUnsignedBigIntConditionsCritetiaToSqlClauseConvertersFactory
            _conditionsCritetiaToSqlClauseConvertersFactory;

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="UnsignedBigIntPropertyInfoSqlQueryBuilder" /> class.
        /// </summary>
        /// <param name="propertyInfo">
        /// Property information from cache.
        /// </param>
        /// <param name="propertyValueToDbParameterValueConverter">
        /// Converter which converts value from property criteria to database value.
        /// </param>
        /// <param name="conditionsCritetiaToSqlClauseConvertersFactory">
        /// Factory which creates converters from condition criteria to database where clause
        /// condition.
        /// </param>
        internal UnsignedBigIntPropertyInfoSqlQueryBuilder(
            PropertyInfo propertyInfo,
            IPropertyValueToDbParameterValueConverter<byte[]> propertyValueToDbParameterValueConverter = null,
            IUnsignedBigIntConditionsCritetiaToSqlClauseConvertersFactory
                conditionsCritetiaToSqlClauseConvertersFactory = null)
            : base(propertyInfo) {
            // The default converter puts the property name in its error messages. It throws
            // ArgumentNullException when that name is null or empty.
            _propertyValueToDbParameterValueConverter = propertyValueToDbParameterValueConverter
                ?? new UnsignedBigIntPropertyValueToDbParameterValueConverter(propertyInfo.Name);
            _conditionsCritetiaToSqlClauseConvertersFactory = conditionsCritetiaToSqlClauseConvertersFactory
                ?? new UnsignedBigIntConditionsCritetiaToSqlClauseConvertersFactory();
        }

        /// <inheritdoc />
        protected override object GetDbParamValue(
            IInnovatorDatabase innovatorDatabase,
            string condition,
            string value,
            InnovatorDBCommandParameterCollection dbCmdParams) {
            // Only the value is used; the condition, database and parameter collection are
            // ignored. An invalid value raises whatever the converter throws.
            return _propertyValueToDbParameterValueConverter.Convert(value);
        }

        /// <inheritdoc />
        protected internal override string ConvertCriteriaToSqlClause(
            ICacheItemType cacheItemType,
            ICacheProperties cacheProperties,
            IInnovatorDatabase innovatorDatabase,
            IWhereClauseValidator whereClauseValidator,
            string tableName,
            PropertyCriteriaArgs propertyCriteriaArgs,
            IQueryDataInfo queryDataInfo) {
            // A new parameter factory is built on each call from the property name and this
            // query's command parameter collection.
            var conditionParameterFactory =
                new ConditionParameterFactory(
                    PropertyInfo.Name,
                    queryDataInfo.DbCommandParameters);
            // The converter set is rebuilt on every call, and the first converter whose IsHandle
            // accepts the condition is used.
            var converter =
                _conditionsCritetiaToSqlClauseConvertersFactory.Create(
                    PropertyInfo.DataType,
                    conditionParameterFactory,
                    _propertyValueToDbParameterValueConverter,
                    whereClauseValidator)
                    .FirstOrDefault(c => c.IsHandle(propertyCriteriaArgs.Condition));
            if (converter != null) {
                var name = GetPropertyName(
                    innovatorDatabase,
                    GetForeignTableAlias(tableName),
                    propertyCriteriaArgs.Condition,
                    propertyCriteriaArgs.LangCode,
                    queryDataInfo.DbCommandParameters);
                var sign = GetSignByCondition(propertyCriteriaArgs.Condition);
                return converter.Convert(name, sign, propertyCriteriaArgs.Value);
            }

            // Any condition that no converter accepts ends here, with a server fault naming both
            // the condition and the property.
            throw new InnovatorServerException(
                FaultCodes.Aras_GeneralServerFault,
                "Not supported condition operator '" + propertyCriteriaArgs.Condition + "' for property '"
                    + PropertyInfo.Name + "'");
        }
    }
}
