/*
 * Checks every relationship that points at the given item id through related_id, before an item of
 * the given type is deleted. The GetRelationshipTypesWhereItemTypeUsedAsRelated action returns
 * pairs of a name and a relationship item id, and each pair is handled in order. If the
 * relationship id is a key of ItemsToDeleteIDs, that row's RELATED_ID is set to NULL directly in
 * SQL. Otherwise the relationship's keyed_name is read and an InnovatorServerException stops the
 * whole check.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.WhereUsed.Abstractions.Internal.Entrypoints;

namespace Aras.Server.WhereUsed;

internal sealed record CheckIfItemTypeUsedAsRelated(
    ItemTypeInfo ItemType,
    string Id,
    Dictionary<string, List<string>> ItemsToDeleteIDs) : IAction;

internal sealed class CheckIfItemTypeUsedAsRelatedHandler : IActionHandler<CheckIfItemTypeUsedAsRelated>
{
    private readonly IActionProcessor _actionProcessor;
    private readonly ICacheRelationshipType _cacheRelationshipType;
    private readonly IDatabase _db;
    private readonly IErrorLookup _errorLookup;
    private readonly ICacheItemType _cacheItemType;
    private readonly IGetItem _getItem;

    public CheckIfItemTypeUsedAsRelatedHandler(
        IActionProcessor actionProcessor,
        ICacheRelationshipType cacheRelationshipType,
        IDatabase db,
        IErrorLookup errorLookup,
        ICacheItemType cacheItemType,
        IGetItem getItem)
    {
        _actionProcessor = actionProcessor;
        _cacheRelationshipType = cacheRelationshipType;
        _db = db;
        _errorLookup = errorLookup;
        _cacheItemType = cacheItemType;
        _getItem = getItem;
    }

    public void Invoke(CheckIfItemTypeUsedAsRelated action)
    {
        ItemTypeInfo it = action.ItemType;
        string id = action.Id;
        Dictionary<string, List<string>> ItemsToDeleteIDs = action.ItemsToDeleteIDs;

        IEnumerable<(string itemTypeName, string relationshipTypeId)> relationshipTypes =
            _actionProcessor.Process(new GetRelationshipTypesWhereItemTypeUsedAsRelated(it, id));
        // The first tuple element serves as both the relationship type name and the item type name
        // in the lookups below.
        foreach ((string relationshipTypeName, string relationshipTypeId) in relationshipTypes)
        {
            // The @id parameter holds the relationship item id, and only the UPDATE branch uses
            // it.
            InnovatorDBCommandParameterCollection parameters = new()
            {
                { "@id", InnovatorDataType.item_, relationshipTypeId }
            };
            // The keys of ItemsToDeleteIDs are compared with relationship item ids, so only
            // relationships that are themselves being deleted get their link cleared.
            if (ItemsToDeleteIDs.ContainsKey(relationshipTypeId))
            {
                RelationshipTypeInfo relationship = _cacheRelationshipType
                    .GetRelTypeInfo(CriteriaForRelationshipType.Name, relationshipTypeName);
                // Now update the database directly; NULL out the "RELATED_ID" in the relevant SQL table
                string sUpdateToRelType = " UPDATE " +
                    _db.InnDatabase.GetTableName(relationship.InstanceData) +
                    " SET [RELATED_ID] = NULL " + " WHERE [ID] = @id";
                // The WHERE clause matches by ID, so exactly one relationship row is changed. Rows
                // updated in earlier iterations are not undone here if a later pair throws.
                _db.InnDatabase.ExecuteSQL(sUpdateToRelType, parameters);
            }
            else
            {
                // SELECT A RELTYPE QUERY
                ItemTypeInfo relationshipsItemType = _cacheItemType.GetItemType(CriteriaType.Name, relationshipTypeName);
                ItemCriteria criteria = new(_errorLookup, "id", relationshipTypeId);
                // Only keyed_name is fetched, so the error can name the relationship item that
                // still references the item.
                string keyedName = _getItem.GetItemInfoFromDatabase(relationshipsItemType,
                    new List<string> { "keyed_name" }, criteria).GetValue<string>("keyed_name");
                XmlDocument errorResult = BaseXml.CreateNewXMLDocument();
                // The arguments are the deleted item type name, the relationship type name, the
                // literal related_id and the keyed name. The detail text repeats the type and
                // keyed name.
                string message = _errorLookup.Lookup("PurgeItemEx2_FailedDeleteIsUsed4params",
                    new object[] { it.Name, relationshipTypeName, "related_id", keyedName });
                Soap.SetErrorMessage(
                    errorResult,
                    FaultCodes.Aras_GeneralServerFault,
                    message,
                    $"ItemMethods: PurgeItemEx2: Referenced items found (type={relationshipTypeName}:{keyedName})");
                throw new InnovatorServerException(errorResult);
            }
        }
    }
}
