using System;
using System.Collections.Generic;
using Aras.Mediator;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.WhereUsed.Abstractions.Internal.Entrypoints;

/// <summary>
/// Finds the first item whose item property points at the item (ItemId of ItemType): the name of
/// its item type, its keyed name and the property's name; null when no item points at it. Items
/// whose ids are keys of ItemsToDeleteIDs do not count, nor do the id, config_id and source_id
/// properties or polymorphic item types.
/// </summary>
internal sealed record GetFirstItemUsage(ItemTypeInfo ItemType, string ItemId, Dictionary<string, List<string>> ItemsToDeleteIDs)
    : IAction<(string itemTypeName, string keyedName, string propertyName)?>;

internal sealed class GetFirstItemUsageHandler
    : IActionHandler<GetFirstItemUsage, (string itemTypeName, string keyedName, string propertyName)?>
{
    private readonly IDatabase _db;
    private readonly IErrorLookup _errorLookup;

    public GetFirstItemUsageHandler(IDatabase db, IErrorLookup errorLookup)
    {
        _db = db;
        _errorLookup = errorLookup;
    }

    public (string itemTypeName, string keyedName, string propertyName)? Invoke(GetFirstItemUsage action)
    {
        InnovatorDatabase database = _db.InnDatabase;
        // The item can be held by properties whose data source is its item type or one of the
        // polymorphic types it belongs to.
        var criteria = new ItemCriteria(_errorLookup, "prp.[DATA_SOURCE]", action.ItemType.PossibleIDsInPropertyDataSource);
        var parameters = new InnovatorDBCommandParameterCollection(criteria);
        parameters.Add("@data_type", InnovatorDataType.string_, "item");
        parameters.Add("@polymorphic", InnovatorDataType.string_, "polymorphic");
        parameters.Add("@pid", InnovatorDataType.string_, "id");
        parameters.Add("@pconfig_id", InnovatorDataType.string_, "config_id");
        parameters.Add("@psource_id", InnovatorDataType.string_, "source_id");
        IInnovatorDataSet properties = database.ExecuteSelectCommand(
            "SELECT it.[NAME] it_name, it.[INSTANCE_DATA] instance_data, prp.[NAME] prop_name FROM " + database.GetTableName("Property") + " prp" +
            " INNER JOIN " + database.GetTableName("ItemType") + " it ON prp.[SOURCE_ID] = it.[ID]" +
            " WHERE prp.[DATA_TYPE] = @data_type AND it.[IMPLEMENTATION_TYPE] <> @polymorphic" +
            " AND prp.[NAME] <> @pid AND prp.[NAME] <> @pconfig_id AND prp.[NAME] <> @psource_id AND " + criteria.SqlClause, parameters);

        var usingProperties = new List<(string itemTypeName, string instanceData, string propertyName)>();
        while (!properties.Eof)
        {
            usingProperties.Add((properties.GetValue<string>("it_name"), properties.GetValue<string>("instance_data"), properties.GetValue<string>("prop_name")));
            properties.MoveNext();
        }

        foreach (var (itemTypeName, instanceData, propertyName) in usingProperties)
        {
            var itemParameters = new InnovatorDBCommandParameterCollection();
            itemParameters.Add("@id", InnovatorDataType.item_, action.ItemId);
            IInnovatorDataSet items = database.ExecuteSelectCommand(
                "SELECT [ID], [KEYED_NAME] FROM " + database.GetTableName(instanceData) + " WHERE " + database.QuoteName(propertyName) + " = @id", itemParameters);
            while (!items.Eof)
            {
                if (!action.ItemsToDeleteIDs.ContainsKey(items.GetValue<string>("id")))
                {
                    return (itemTypeName, items.GetValue<string>("keyed_name"), propertyName);
                }

                items.MoveNext();
            }
        }

        return null;
    }
}
