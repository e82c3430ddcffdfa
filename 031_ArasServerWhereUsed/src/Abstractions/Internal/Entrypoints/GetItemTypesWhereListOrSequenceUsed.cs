/*
 * Finds the properties that draw their values from a given List or Sequence item. The item type
 * name chooses which property data types count. One parameterized query then joins Property to
 * ItemType and matches the data source id against those types. Every matching row becomes one
 * tuple.
 */
using System;
using System.Collections.Generic;
using Aras.Mediator;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.WhereUsed.Abstractions.Internal.Entrypoints;

/// <summary>
/// For a List or a Sequence (ItemTypeName "List" or "Sequence", Id of the list or sequence), finds
/// the properties that take their values from it: the name of the property's item type, the
/// property's id and its name. Any other item type gives none.
/// </summary>
internal sealed record GetItemTypesWhereListOrSequenceUsed(string ItemTypeName, string Id)
    : IAction<IEnumerable<(string itemTypeName, string propertyId, string propertyName)>>;

internal sealed class GetItemTypesWhereListOrSequenceUsedHandler
    : IActionHandler<GetItemTypesWhereListOrSequenceUsed, IEnumerable<(string itemTypeName, string propertyId, string propertyName)>>
{
    /// <summary>
    /// These are the property data types that take values from a List item; they are compared with
    /// prp.[DATA_TYPE].
    /// </summary>
    private static readonly string[] ListDataTypes = { "list", "filter list", "color list", "mv_list" };
    private static readonly string[] SequenceDataTypes = { "sequence" };

    private readonly IDatabase _db;

    public GetItemTypesWhereListOrSequenceUsedHandler(IDatabase db)
    {
        _db = db;
    }

    public IEnumerable<(string itemTypeName, string propertyId, string propertyName)> Invoke(GetItemTypesWhereListOrSequenceUsed action)
    {
        var result = new List<(string itemTypeName, string propertyId, string propertyName)>();
        // The comparison is ordinal, so "list" or "LIST" matches neither array and the method
        // returns nothing.
        string[] dataTypes = string.Equals(action.ItemTypeName, "List", StringComparison.Ordinal)
            ? ListDataTypes
            : string.Equals(action.ItemTypeName, "Sequence", StringComparison.Ordinal) ? SequenceDataTypes : null;
        if (dataTypes == null)
        {
            // The method returns an empty list, not null, and runs no query.
            return result;
        }

        InnovatorDatabase database = _db.InnDatabase;
        var parameters = new InnovatorDBCommandParameterCollection();
        parameters.Add("@data_source", InnovatorDataType.item_, action.Id);
        var dataTypeParameters = new List<string>();
        // Each data type gets its own named parameter. For a List, the clause becomes IN
        // (@data_type0, @data_type1, @data_type2, @data_type3).
        for (int i = 0; i < dataTypes.Length; i++)
        {
            parameters.Add("@data_type" + i, InnovatorDataType.string_, dataTypes[i]);
            dataTypeParameters.Add("@data_type" + i);
        }

        IInnovatorDataSet rows = database.ExecuteSelectCommand(
            "SELECT it.[NAME] it_name, prp.[ID] prop_id, prp.[NAME] prop_name FROM " + database.GetTableName("Property") + " prp" +
            " INNER JOIN " + database.GetTableName("ItemType") + " it ON prp.[SOURCE_ID] = it.[ID]" +
            " WHERE prp.[DATA_SOURCE] = @data_source AND prp.[DATA_TYPE] IN (" + string.Join(", ", dataTypeParameters) + ")", parameters);
        while (!rows.Eof)
        {
            result.Add((rows.GetValue<string>("it_name"), rows.GetValue<string>("prop_id"), rows.GetValue<string>("prop_name")));
            rows.MoveNext();
        }

        return result;
    }
}
