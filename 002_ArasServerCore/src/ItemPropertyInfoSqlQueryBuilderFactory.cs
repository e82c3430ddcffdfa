/*
 * Picks the SQL query builder for an item property by checking, in order, its name, its source id
 * and its data source. Properties that are not ItemPropertyInfo get null so that another factory
 * can be used, and every other call creates a new builder.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MetaDataInfo.PropertyInfo.SqlQueryBuilders;

namespace Aras.Server.Core
{
    internal class ItemPropertyInfoSqlQueryBuilderFactory : IPropertyInfoSqlQueryBuilderFactory
    {
        public PropertyInfoSqlQueryBuilder GetSqlQueryBuilder(PropertyInfo propertyInfo)
        {
            if (propertyInfo == null)
            {
                throw new ArgumentNullException(nameof(propertyInfo));
            }

            var itemPropertyInfo = propertyInfo as ItemPropertyInfo;

            if (itemPropertyInfo == null)
            {
                return null;
            }

            string prop_name = propertyInfo.Name;
            string prop_data_source = propertyInfo.DataSource;

            // prop_source maps to the data-source builder only when SourceId matches this fixed
            // id; with any other SourceId it continues to the checks below.
            if (string.Equals(prop_name, "prop_source", StringComparison.Ordinal)
                && string.Equals(propertyInfo.SourceId, "46672F69A5534078AAD83677E17B308A", StringComparison.Ordinal))
            {
                return new DataSourceSystemPropertyInfoSqlQueryBuilder(itemPropertyInfo);
            }
            else if (string.Equals(prop_name, "data_source", StringComparison.Ordinal))
            {
                return new DataSourceSystemPropertyInfoSqlQueryBuilder(itemPropertyInfo);
            }
            else if (string.Equals(prop_name, "id", StringComparison.Ordinal))
            {
                return new IdSystemPropertyInfoSqlQueryBuilder(itemPropertyInfo);
            }
            else if (string.IsNullOrEmpty(prop_data_source) && !propertyInfo.IsExtended)
            {
                return new ItemPropertyInfoEmptyDataSourceSqlQueryBuilder(itemPropertyInfo);
            }
            else if (string.Equals(itemPropertyInfo.DataSource, "8052A558B9084D41B9F11805E464F443", StringComparison.Ordinal))
            {
                return new ItemPropertyInfoFileSqlQueryBuilder(itemPropertyInfo);
            }
            else
            {
                return new ItemPropertyInfoSqlQueryBuilder(itemPropertyInfo);
            }
        }
    }
}
