/*
 * Lists the relationship rows whose related item is a given item. The relationship type cache
 * supplies the types that use the item's type as their related type. For each of those types, its
 * instance table is queried for rows whose RELATED_ID equals the item's id. Each row found adds
 * one entry.
 */
using System.Collections.Generic;
using Aras.Mediator;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.WhereUsed.Abstractions.Internal.Entrypoints;

/// <summary>
/// Finds the relationships that have the item (Id of ItemType) as their related item: one entry
/// per relationship row, with the name of its relationship type and the row's id.
/// </summary>
internal sealed record GetRelationshipTypesWhereItemTypeUsedAsRelated(ItemTypeInfo ItemType, string Id)
    : IAction<IEnumerable<(string itemTypeName, string relationshipTypeId)>>;

internal sealed class GetRelationshipTypesWhereItemTypeUsedAsRelatedHandler
    : IActionHandler<GetRelationshipTypesWhereItemTypeUsedAsRelated, IEnumerable<(string itemTypeName, string relationshipTypeId)>>
{
    private readonly ICacheRelationshipType _cacheRelationshipType;
    private readonly IDatabase _db;

    public GetRelationshipTypesWhereItemTypeUsedAsRelatedHandler(ICacheRelationshipType cacheRelationshipType, IDatabase db)
    {
        _cacheRelationshipType = cacheRelationshipType;
        _db = db;
    }

    public IEnumerable<(string itemTypeName, string relationshipTypeId)> Invoke(GetRelationshipTypesWhereItemTypeUsedAsRelated action)
    {
        var result = new List<(string itemTypeName, string relationshipTypeId)>();
        List<RelationshipTypeInfo> relationshipTypes = _cacheRelationshipType.GetUsedasRelTypesList(action.ItemType.Id);
        // A null list from the cache means there are no such types; the method returns an empty
        // list without touching the database.
        if (relationshipTypes == null)
        {
            return result;
        }

        InnovatorDatabase database = _db.InnDatabase;
        foreach (RelationshipTypeInfo relationshipType in relationshipTypes)
        {
            // Each query builds a fresh parameter collection.
            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@id", InnovatorDataType.item_, action.Id);
            IInnovatorDataSet rows = database.ExecuteSelectCommand(
                "SELECT [ID] FROM " + database.GetTableName(relationshipType.InstanceData) + " WHERE [RELATED_ID] = @id", parameters);
            while (!rows.Eof)
            {
                // The second element holds the relationship row's id. A type with three matching
                // rows adds three entries with the same type name.
                result.Add((relationshipType.ItemTypeName, rows.GetValue<string>("id")));
                rows.MoveNext();
            }
        }

        return result;
    }
}
