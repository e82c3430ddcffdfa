/*
 * Reads every item attribute row, ordered by id. It then runs the definitions query once per row
 * inside Map, so N attributes take one select plus N definition selects. ToList runs all of them
 * before Ask returns.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries;

/// <summary>
/// Finds every policy access item attribute, each with its attribute definitions loaded.
/// </summary>
internal sealed class SqlFindItemAttributesQuery : IQuery<EmptyContext, IReadOnlyCollection<ItemAttributeInfo>>
{
    private const string SqlQuery = @"SELECT [ID]
	,[NAME]
	,[DATA_TYPE]
FROM [innovator].[AC_POLICYACCESSITEMATTRIBUTE]
ORDER BY [ID]";

    private readonly IDatabase _database;
    private readonly SqlFindAttributeDefinitionsByItemAttributeQuery _attributeDefinitionsQuery;

    public SqlFindItemAttributesQuery(IDatabase database)
    {
        _database = database;
        _attributeDefinitionsQuery = new SqlFindAttributeDefinitionsByItemAttributeQuery(database);
    }

    public IReadOnlyCollection<ItemAttributeInfo> Ask(EmptyContext context)
    {
        return _database.InnDatabase.ExecuteSelectCommand(SqlQuery)
            .Enumerate()
            .Select(Map)
            .ToList();
    }

    /// <summary>
    /// Maps one attribute row. The type is read from the DATA_TYPE column and converted from its
    /// text name. The definitions query is keyed by this row's id.
    /// </summary>
    private ItemAttributeInfo Map(IInnovatorDataSet attributeDataSet)
    {
        var id = attributeDataSet.GetValue<string>("ID");
        var name = attributeDataSet.GetValue<string>("NAME");
        var dataType = DataTypesConverter.StringToInnDataTypes(attributeDataSet.GetValue<string>("DATA_TYPE"));

        var definitions = _attributeDefinitionsQuery.Ask(new FindAttributeDefinitionsByItemAttributeContext(id));

        return new ItemAttributeInfo(id, name, dataType, definitions);
    }
}
