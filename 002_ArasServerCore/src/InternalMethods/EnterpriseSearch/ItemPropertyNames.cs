/*
 * Pairs a property name with the data set column it is read from; ItemPropertiesCollector uses p_
 * plus the name as that column.
 */
namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal class ItemPropertyNames
    {
        public string PropertyName { get; }
        public string DataSetPropertyName { get; }

        public ItemPropertyNames(string propertyName, string dataSetPropertyName)
        {
            this.PropertyName = propertyName;
            this.DataSetPropertyName = dataSetPropertyName;
        }
    }
}
