/*
 * Creates the condition-criteria-to-SQL converters for one data type, wiring in a condition
 * parameter factory, a string-to-byte-array value converter and a WHERE clause validator.
 */
using System.Collections.Generic;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal interface IUnsignedBigIntConditionsCritetiaToSqlClauseConvertersFactory
    {
        IEnumerable<IConditionCriteriaToSqlClauseConverter> Create(
            InnovatorDataType propertyDataType,
            IConditionParameterFactory conditionParameterFactory,
            IPropertyValueToDbParameterValueConverter<byte[]> propertyValueToDbParameterValueConverter,
            IWhereClauseValidator whereClauseValidator);
    }
}
