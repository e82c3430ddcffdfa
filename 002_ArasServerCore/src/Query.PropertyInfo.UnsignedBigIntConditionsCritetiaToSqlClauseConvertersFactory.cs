/*
 * Supplies the condition converters for unsigned BigInt properties. The given data type, parameter
 * factory and value converter are shared among the converters that create parameters.
 */
namespace Aras.Server.Core {
    using System.Collections.Generic;

    using Aras.Server.Core.Abstractions.Internal;

    /// <summary>
    /// <inheritdoc cref="IConditionCriteriaToSqlClauseConverter" />
    /// <para>
    ///   Factory for creation converters for Unsigned BigInt properties from condition
    ///   criteria to database where clause condition.
    /// </para>
    /// </summary>
    internal class UnsignedBigIntConditionsCritetiaToSqlClauseConvertersFactory :
        IUnsignedBigIntConditionsCritetiaToSqlClauseConvertersFactory {
        /// <inheritdoc />
        public IEnumerable<IConditionCriteriaToSqlClauseConverter> Create(
            InnovatorDataType propertyDataType,
            IConditionParameterFactory conditionParameterFactory,
            IPropertyValueToDbParameterValueConverter<byte[]> propertyValueToDbParameterValueConverter,
            IWhereClauseValidator whereClauseValidator) {
            // Converters are yielded lazily in this order, and each enumeration builds new
            // instances. A caller taking the first converter that handles a condition only builds
            // converters up to that match, and this order decides which one wins if two accept the
            // same condition.
            yield return new UnsignedBigIntBasicConditionsCriteriaToSqlClauseConverter(
                propertyDataType,
                conditionParameterFactory,
                propertyValueToDbParameterValueConverter);
            yield return new UnsignedBigIntInConditionsCriteriaToSqlClauseConverter(
                propertyDataType,
                conditionParameterFactory,
                propertyValueToDbParameterValueConverter,
                whereClauseValidator);
            yield return new UnsignedBigIntBetweenConditionsCriteriaToSqlClauseConverter(
                propertyDataType,
                conditionParameterFactory,
                propertyValueToDbParameterValueConverter);
            // The two null-checking converters take no dependencies, because the SQL they emit
            // contains no parameters.
            yield return new UnsignedBigIntIsNullConditionsCriteriaToSqlClauseConverter();
            yield return new UnsignedBigIntIsConditionsCriteriaToSqlClauseConverter();
        }
    }
}
