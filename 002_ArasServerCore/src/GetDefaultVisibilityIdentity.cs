/*
 * Looks up the default visibility identity configured for a discussion and returns that Identity
 * item in outDom. The SQL combines the discussion definition matching the item's config id with
 * the discussion template matching its item type and class path. ReadData then takes the identity
 * from the first row returned. When that identity is classified Team or System, or none is found,
 * outDom is left unchanged.
 */
using System.Xml;
using Aras.IOM;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class GetDefaultVisibilityIdentity : IInternalMethod
    {
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly IServerConnection _serverConnection;

        public GetDefaultVisibilityIdentity(IDatabase database, IErrorLookup errorLookup, IServerConnection serverConnection)
        {
            _database = database;
            _errorLookup = errorLookup;
            _serverConnection = serverConnection;
        }

        private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom)
        {
            var dataSet = GetDataFromDb(inDom);
            var identityId = ReadData(dataSet);
            // An empty id means there is nothing to return, so outDom stays as the caller passed
            // it.
            if (!string.IsNullOrEmpty(identityId))
            {
                var getIdentityItem = new Innovator(_serverConnection).newItem("Identity", "get");
                getIdentityItem.setAttribute("id", identityId);
                getIdentityItem = getIdentityItem.apply();
                // If the identity cannot be read, the response also stays unchanged.
                if (getIdentityItem.getItemCount() > 0)
                {
                    var identityItem = getIdentityItem.getItemByIndex(0);
                    // LoadXml replaces whatever outDom held with the identity's XML.
                    XmlHelper.LoadXml(outDom, identityItem.dom.OuterXml);
                }
            }
        }

        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            IInternalMethod_Main(inDom, outDom);
        }

        private InnovatorDataSet GetDataFromDb(XmlDocument inDom)
        {
            var reqItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            var itemConfigIdValue = XmlItem.GetItemProperty(reqItem, "config_id");
            var classificationValue = XmlItem.GetItemProperty(reqItem, "classification");
            var itemTypeIdValue = XmlItem.GetItemProperty(reqItem, "item_type_id");
            // An empty or missing classification selects templates with a null class path instead
            // of comparing against an empty string.
            var sqlString = GetSqlQuery(string.IsNullOrEmpty(classificationValue));
            var db = _database.InnDatabase;
            var inputParams = new InnovatorDBCommandParameterCollection
            {
                { "@itemConfigId", InnovatorDataType.string_, itemConfigIdValue },
                { "@sourceId", InnovatorDataType.string_, itemTypeIdValue },
                { "@classPath", InnovatorDataType.string_, classificationValue },
            };
            return db.ExecuteSelectCommand(sqlString, inputParams);
        }

        private static string ReadData(IInnovatorDataSet dataSet)
        {
            var result = string.Empty;
            // Only the current, first row is read; any later rows from the union are ignored.
            if (dataSet.RowsNumber != 0)
            {
                result = dataSet.GetValue<string>("DEFAULT_VISIBILITY_IDENTITY") ?? string.Empty;
                var val = dataSet.GetValue<string>("CLASSIFICATION") ?? string.Empty;
                // Identities classified Team or System are discarded as defaults; for example, a
                // row with identity X classified Team yields an empty result.
                if (val == "Team" || val == "System")
                {
                    result = string.Empty;
                }
            }

            return result;
        }

        private static string GetSqlQuery(bool classificationIsNull)
        {
            return string.Format(@"SELECT dd.[DEFAULT_VISIBILITY_IDENTITY], ident.CLASSIFICATION
FROM [DISCUSSIONDEFINITION] dd
LEFT JOIN [IDENTITY] ident on dd.DEFAULT_VISIBILITY_IDENTITY = ident.ID 
WHERE dd.ITEM_CONFIG_ID = @itemConfigId 

UNION ALL

SELECT dt.[DEFAULT_VISIBILITY_IDENTITY], id.CLASSIFICATION
FROM [DISCUSSIONTEMPLATE] dt
LEFT JOIN [IDENTITY] id on dt.DEFAULT_VISIBILITY_IDENTITY = id.ID 
WHERE dt.SOURCE_ID = @sourceId and
{0}", classificationIsNull ? "dt.[CLASS_PATH] is null" : "dt.[CLASS_PATH] = @classPath");
        }
    }
}
