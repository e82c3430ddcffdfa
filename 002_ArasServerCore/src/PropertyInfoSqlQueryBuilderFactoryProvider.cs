/*
 * Keeps a registry from PropertyInfo runtime type to the factory that makes its SQL query
 * builders. Lookup uses the exact type from GetType(), so a subclass of a registered type is not
 * found and a KeyNotFoundException is thrown. Registration keeps the first factory for a type and
 * reports a duplicate by returning false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class PropertyInfoSqlQueryBuilderFactoryProvider : IPropertyInfoSqlQueryBuilderFactoryProvider
    {
        public IPropertyInfoSqlQueryBuilderFactory GetPropertyInfoSqlQueryBuilderFactory(PropertyInfo propertyInfo)
        {
            if (propertyInfo == null)
            {
                throw new ArgumentNullException(nameof(propertyInfo));
            }

            Type type = propertyInfo.GetType();
            if (!_dictionaryFactories.TryGetValue(type, out IPropertyInfoSqlQueryBuilderFactory factory))
            {
                throw new KeyNotFoundException(string.Format(CultureInfo.CurrentCulture, "There is not factory registered for {0}", type.FullName));
            }

            return factory;
        }

        /// <summary>
        /// Registration is keyed by T, not by the type of value; a null value throws before the
        /// duplicate check.
        /// </summary>
        public bool RegisterFactory<T>(IPropertyInfoSqlQueryBuilderFactory value) where T : PropertyInfo
        {
            Type type = typeof(T);
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            if (_dictionaryFactories.ContainsKey(type))
            {
                return false;
            }

            _dictionaryFactories[type] = value;
            return true;
        }

        private readonly IDictionary<Type, IPropertyInfoSqlQueryBuilderFactory> _dictionaryFactories = new ConcurrentDictionary<Type, IPropertyInfoSqlQueryBuilderFactory>();
    }
}
