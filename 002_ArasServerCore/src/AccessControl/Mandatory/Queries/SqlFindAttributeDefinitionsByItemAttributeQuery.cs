/*
 * Finds the attribute definitions attached to an item attribute and returns each as an
 * ItemAttributeDefinitionInfo with its derived relationship already loaded. Ask runs one select
 * over AC_POLICYACCESSATTRDEFINITION, filtered by source id and ordered by ID. Map then turns each
 * row into a definition, calling DerivedRelationshipInfoQuery once per row for the
 * DR_RELATIONSHIP_ID that row holds. Both queries go through the same database object.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries;

internal sealed class SqlFindAttributeDefinitionsByItemAttributeQuery : IQuery<FindAttributeDefinitionsByItemAttributeContext, IReadOnlyCollection<ItemAttributeDefinitionInfo>>
{
    private const string SqlQuery = @"SELECT [ID]
	,[DEFINED_ON_ITEMTYPE_ID]
	,[DR_RELATIONSHIP_ID]
	,[PROPERTY_NAME]
FROM [innovator].[AC_POLICYACCESSATTRDEFINITION]
WHERE [SOURCE_ID] = @itemAttributeId
ORDER BY [ID]";

    private readonly IDatabase _database;
    private readonly DerivedRelationshipInfoQuery _derivedRelationshipInfoQuery;

    public SqlFindAttributeDefinitionsByItemAttributeQuery(IDatabase database)
    {
        _database = database;
        // Built here over the same database instead of being passed in.
        _derivedRelationshipInfoQuery = new DerivedRelationshipInfoQuery(database);
    }

    public IReadOnlyCollection<ItemAttributeDefinitionInfo> Ask(FindAttributeDefinitionsByItemAttributeContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        var parameters = new InnovatorDBCommandParameterCollection();
        parameters.Add("@itemAttributeId", InnovatorDataType.item_, context.ItemAttributeId);

        // ToList runs the query and every per-row relationship lookup before returning, so the
        // result is a complete list in ID order. When no rows match, the list is empty.
        return _database.InnDatabase.ExecuteSelectCommand(SqlQuery, parameters)
            .Enumerate()
            .Select(Map)
            .ToList();
    }

    private ItemAttributeDefinitionInfo Map(IInnovatorDataSet attributeDataSet)
    {
        var id = attributeDataSet.GetValue<string>("ID");
        var definedOnItemTypeId = attributeDataSet.GetValue<string>("DEFINED_ON_ITEMTYPE_ID");
        var derivedRelationshipId = attributeDataSet.GetValue<string>("DR_RELATIONSHIP_ID");
        var propertyName = attributeDataSet.GetValue<string>("PROPERTY_NAME");

        var derivedRelationshipInfo = GetDerivedRelationshipInfo(derivedRelationshipId);

        return new ItemAttributeDefinitionInfo(id, definedOnItemTypeId, derivedRelationshipInfo, propertyName);
    }

    private Domain.DerivedRelationshipInfo GetDerivedRelationshipInfo(string derivedRelationshipId)
    {
        var relationshipContext = new DerivedRelationshipContext(derivedRelationshipId);
        var relationshipInfo = _derivedRelationshipInfoQuery.Ask(relationshipContext);

        return relationshipInfo;
    }
}
