/*
 * Holds one query item's property values and keyed names in two separate string maps. The maps are
 * filled through the internal setters and read through the public getters. The strict getters
 * throw an ArgumentException naming the query alias and the property when a name is missing, while
 * TryGetPropertyValue reports absence without throwing.
 */
using System.Collections.Generic;



namespace Aras.Server.Core.QueryBuilder
{
    internal class QueryBuilderItemPropertiesContainer: IQueryBuilderItemPropertiesContainer
    {
        private readonly Dictionary<string, string> _propertyValues;
        private readonly Dictionary<string, string> _propertyKeyedNames;
        private readonly string _queryAlias;
        private readonly string _qbSpecialPropertiesErrorMessage;

        internal QueryBuilderItemPropertiesContainer(string queryAlias, string qbSpecialPropertiesErrorMessage)
        {
            _propertyValues = new Dictionary<string, string>();
            _propertyKeyedNames = new Dictionary<string, string>();
            _queryAlias = queryAlias;
            _qbSpecialPropertiesErrorMessage = qbSpecialPropertiesErrorMessage;
        }

        public string GetPropertyValue(string propertyName)
        {
            if (!_propertyValues.TryGetValue(propertyName, out var value))
            {
                // These two names get the dedicated error message passed to the constructor
                // instead of the generic not-found error.
                if (propertyName == "QB_query_reference_ref_id" || propertyName == "QB_query_reference_path")
                {
                    throw new InnovatorServerException(_qbSpecialPropertiesErrorMessage);
                }

                QueryBuilder.Utils.GetPropertyAttributeUtil.ThrowPropertyNotFoundException(_queryAlias, propertyName);
            }

            return value;
        }

        public string GetPropertyKeyedName(string propertyName)
        {
            if (!_propertyKeyedNames.TryGetValue(propertyName, out var value))
            {
                // A name missing from the keyed-name map raises not-found. A name present with a
                // null keyed name raises attribute-not-found for keyed_name instead.
                QueryBuilder.Utils.GetPropertyAttributeUtil.ThrowPropertyNotFoundException(_queryAlias, propertyName);
            }

            //Null indicates that property doesn't have keyedNames
            if (value == null)
            {
                QueryBuilder.Utils.GetPropertyAttributeUtil.ThrowAttributeNotFoundException(propertyName, "keyed_name");
            }
            
            return value;
        }

        public bool TryGetPropertyValue(string propertyName, out string propertyValue)
        {
            return _propertyValues.TryGetValue(propertyName, out propertyValue);
        }

        internal void SetPropertyValue(string propertyName, string propertyValue)
        {
            // Dictionary.Add throws ArgumentException if the same property name is set twice, so
            // each name can be stored only once per container.
            _propertyValues.Add(propertyName, propertyValue);
        }

        internal void SetPropertyKeyedName(string propertyName, string propertyKeyedName)
        {
            _propertyKeyedNames.Add(propertyName, propertyKeyedName);
        }
    }
}
