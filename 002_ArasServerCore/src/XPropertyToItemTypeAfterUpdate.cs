/*
 * Runs after a link between an ItemType and an xPropertyDefinition is updated. It reads the link
 * row by its id and passes only the related xPropertyDefinition id to the xProperties service;
 * exactly one row is expected for the link id.
 */
using System;
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// Server method that executed after updating xpropertyToItemType.
    /// </summary>
    internal class XPropertyToItemTypeAfterUpdate : IInternalMethod
    {
        private readonly IDatabase _database;

        private readonly IErrorLookup _errorLookup;
        private readonly IXProperties _xProperties;

        // constructor.
        public XPropertyToItemTypeAfterUpdate(IDatabase database, IErrorLookup errorLookup, IXProperties xProperties)
        {
            _database = database;
            _errorLookup = errorLookup;
            _xProperties = xProperties;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            OnAfterUpdateEventArgs args = (OnAfterUpdateEventArgs)eventData;
            var citeria = new ItemCriteria(_errorLookup, "id", args.Id);
            var parameters = new InnovatorDBCommandParameterCollection(citeria);
            // The link id is bound as a parameter through ItemCriteria; only the resolved table
            // name is formatted into the SQL text.
            string expression = string.Format(CultureInfo.InvariantCulture, "SELECT source_id, related_id FROM {0} WHERE {1}", _database.InnDatabase.GetTableName("ItemType_xPropertyDefinition"), citeria.SqlClause);
            string relatedId;
            using (InnovatorDataSet resultData = _database.InnDatabase.ExecuteSelectCommand(expression, parameters))
            {
                // Zero rows or several rows throw NotSupportedException, so the service is called
                // only for a single matching link.
                if (resultData.Eof || resultData.RowsNumber > 1) // No rows affected or affected more than 1 rows - something going wrong.
                {
                    throw new NotSupportedException();
                }

                // The value is read before the using block disposes the data set.
                relatedId = (string)resultData["related_id"];
            }

            _xProperties.XPropertyToItemTypeAfterUpdate(relatedId);
        }
    }
}
