/*
 * Sets or clears the INDEXED_ON timestamp of the listed items of one ItemType, directly in that
 * type's table. Main checks that the type and idlist attributes and the is_indexed child element
 * are present and that is_indexed is "0" or "1". It then builds the UPDATE through GetReindexQuery
 * and runs it with the id criteria's parameter. _innovatorDatabase is assigned at the start of
 * Main and must be set before GetReindexQuery reads it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.EnterpriseSearch
{
    internal class EnterpriseSearchSetIndexedHandler : IInternalMethod
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        /// <summary>
        /// Set on each call in Main rather than in the constructor; GetReindexQuery depends on it.
        /// </summary>
        private InnovatorDatabase _innovatorDatabase;

        public EnterpriseSearchSetIndexedHandler(ICacheItemType cacheItemType, IDatabase database, Server.Core.Abstractions.Internal.IErrorLookup errorLookup)
        {
            this._cacheItemType = cacheItemType;
            this._database = database;
            _errorLookup = errorLookup;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            this._innovatorDatabase = this._database.InnDatabase;
            var requestNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);

            var type = requestNode.GetAttribute("type");
            if (string.IsNullOrEmpty(type))
            {
                throw new InnovatorServerException("Attribute 'type' is not set!");
            }

            var itemType = this._cacheItemType.GetItemType(CriteriaType.Name, type);
            
            var ids = requestNode.GetAttribute("idlist");
            if (string.IsNullOrEmpty(ids))
            {
                throw new InnovatorServerException("Attribute 'idlist' is not set!");
            }

            // Ids are trimmed after splitting, so "a, b" becomes "a" and "b".
            var itemCriteria = new ItemCriteria(_errorLookup, "id", ids.Split(',').Select(id => id.Trim()).ToList());
            var isIndexedNode = requestNode.SelectSingleNode("is_indexed");

            if (isIndexedNode == null || string.IsNullOrEmpty(isIndexedNode.InnerText))
            {
                throw new InnovatorServerException("Property 'is_indexed' is not set!");
            }

            var isIndexedNodeStringValue = isIndexedNode.InnerText;
            // Only "0" and "1" are accepted; values such as "true" or "01" are rejected.
            if (!string.Equals(isIndexedNodeStringValue, "0", StringComparison.Ordinal) 
                && !string.Equals(isIndexedNodeStringValue, "1", StringComparison.Ordinal))
            {
                throw new InnovatorServerException("Property 'is_indexed' has invalid value!");
            }

            var isIndexed = string.Equals(isIndexedNodeStringValue, "1", StringComparison.Ordinal);

            var updateQuery = this.GetReindexQuery(itemType, itemCriteria, isIndexed);
            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add(new InnovatorDBCommandParameter(itemCriteria.ParamName, itemCriteria.ParamType,itemCriteria.ParamValue));

            this._innovatorDatabase.ExecuteSQL(updateQuery, parameters);
        }

        private string GetReindexQuery(ItemTypeInfo itemType, ItemCriteria itemCriteria, bool isIndexed)
        {
            var tableName = this._innovatorDatabase.GetTableName(itemType);
            // When is_indexed is "1", the query writes the current UTC time as a literal with
            // millisecond precision in the form yyyy-MM-ddTHH:mm:ss.fff; when it is "0", it writes
            // NULL. TABLOCK takes a table lock for the update. The WHERE clause comes from the id
            // criteria, whose parameter Main binds.
            return string.Format(
                CultureInfo.InvariantCulture, 
                "UPDATE innovator.{0} WITH (TABLOCK) SET [INDEXED_ON] = {1} WHERE {2}",
                tableName,
                isIndexed 
                ? string.Format(CultureInfo.InvariantCulture, "'{0}'", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff",CultureInfo.InvariantCulture))
                : "NULL",
                itemCriteria.SqlClause);
        }
    }
}
