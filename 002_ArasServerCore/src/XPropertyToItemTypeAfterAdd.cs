/*
 * Runs after a link between an ItemType and an xPropertyDefinition is added. It reads the link row
 * by its id to get source_id, the ItemType, and related_id, the xPropertyDefinition, then asks the
 * xProperties service to apply that xProperty to the ItemType. Exactly one row is expected for the
 * link id.
 */
using System;
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// Server method that executed after adding xpropertyToItemType.
    /// </summary>
    internal class XPropertyToItemTypeAfterAdd : IInternalMethod
    {
        private readonly IDatabase _database;

        private readonly IErrorLookup _errorLookup;
        private readonly IXProperties _xProperties;

        // constructor.
        public XPropertyToItemTypeAfterAdd(IDatabase database, IErrorLookup errorLookup, IXProperties xProperties)
        {
            _database = database;
            _errorLookup = errorLookup;
            _xProperties = xProperties;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var args = (OnAfterAddEventArgs)eventData;
            var citeria = new ItemCriteria(_errorLookup, "id", args.Id);
            var parameters = new InnovatorDBCommandParameterCollection(citeria);
            // The id goes in as a parameter through ItemCriteria; only the resolved table name is
            // formatted into the text.
            string expression = string.Format(CultureInfo.InvariantCulture, "SELECT source_id, related_id FROM {0} WHERE {1}", _database.InnDatabase.GetTableName("ItemType_xPropertyDefinition"), citeria.SqlClause);
            string sourceId, relatedId;
            using (InnovatorDataSet resultData = _database.InnDatabase.ExecuteSelectCommand(expression, parameters))
            {
                // Zero rows or several rows throw NotSupportedException, so the service call runs
                // only for a single matching link.
                if (resultData.Eof || resultData.RowsNumber > 1) // No rows affected or affected more than 1 rows - something going wrong.
                {
                    throw new NotSupportedException();
                }

                // Both values are read before the using block disposes the data set.
                sourceId = (string)resultData["source_id"];
                relatedId = (string)resultData["related_id"];
            }

            // The related id comes first, then the source id.
            _xProperties.XPropertyToItemTypeAfterAdd(relatedId, sourceId);
        }
    }
}
