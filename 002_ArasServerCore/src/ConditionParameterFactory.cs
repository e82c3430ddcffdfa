/*
 * Creates uniquely named command parameters for one property's condition values, adds each one to
 * a shared parameter collection and returns it so the caller can reference it in SQL.
 */
using System;

namespace Aras.Server.Core
{
    internal class ConditionParameterFactory : IConditionParameterFactory
    {
        private readonly InnovatorDBCommandParameterCollection _dbCommandParameters;
        private readonly string _propertyName;

        /// <summary>
        /// Read on every Create call, so it must be set before creating parameters whose unique
        /// name should reflect the table.
        /// </summary>
        public string TableName { get; set; }

        public ConditionParameterFactory(string propertyName, InnovatorDBCommandParameterCollection dbCommandParameters)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException(nameof(propertyName));
            }

            _propertyName = propertyName;
            _dbCommandParameters = dbCommandParameters ?? throw new ArgumentNullException(nameof(dbCommandParameters));
        }

        public InnovatorDBCommandParameter Create(InnovatorDataType dataType, object value)
        {
            var cmdParam = new InnovatorDBCommandParameter(_dbCommandParameters.GetUniqueParamName(TableName, _propertyName), dataType, value);
            _dbCommandParameters.Add(cmdParam);
            return cmdParam;
        }
    }
}
