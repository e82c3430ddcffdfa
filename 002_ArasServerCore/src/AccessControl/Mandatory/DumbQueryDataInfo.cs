/*
 * Provides an IQueryDataInfo that only collects joined foreign-key tables, join statements, FROM
 * text and command parameters for a single item type. Callers register each joined table through
 * AppendFkTable, which keeps the two lookup dictionaries in step. SelectList cannot be used on
 * this implementation.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Collections.Generic;
using System.Text;

namespace Aras.Server.Core.AccessControl.Mandatory;

internal sealed class DumbQueryDataInfo : IQueryDataInfo
{
    public string DbParamNmCanGet { get; }
    public string DbParamNmCanDiscover { get; }
    public string DbParamNmCurIdentityList { get; }
    public string DbParamNmCurIdentityListId { get; }
    public string DbParamNmCurUserId { get; }
    public string DbParamNmShowPermissionsWarning { get; }
    public string DbParamNmEnvironmentAttributes { get; }
    public StringBuilder FromTables { get; } = new StringBuilder();
    public List<string> JoinStatements { get; } = new List<string>();
    private readonly Dictionary<string, int> _fkTables = new Dictionary<string, int>();
    /// <summary>
    /// Each read returns a new read-only wrapper over the live dictionary, so the wrapper reflects
    /// entries added after it was taken.
    /// </summary>
    public IReadOnlyDictionary<string, int> FkTables => new System.Collections.ObjectModel.ReadOnlyDictionary<string, int>(_fkTables);
    private readonly Dictionary<string, ItemTypeInfo> _itemTypeByFkTableAlias = new Dictionary<string, ItemTypeInfo>();

    public IReadOnlyDictionary<string, ItemTypeInfo> ItemTypeByFkTableAlias =>
        new System.Collections.ObjectModel.ReadOnlyDictionary<string, ItemTypeInfo>(_itemTypeByFkTableAlias);

    public ItemTypeInfo ItemType { get; }

    /// <summary>
    /// Reading SelectList always throws NotSupportedException, so callers must not need a select
    /// list from this implementation.
    /// </summary>
    public List<string> SelectList
    {
        get => throw new System.NotSupportedException();
    }

    /// <summary>
    /// Registration records both mappings in one step, so any caller that joins a foreign-key table
    /// must go through here.
    /// </summary>
    public void AppendFkTable(string keyInFkTables, string tableAlias, ItemTypeInfo itemType)
    {
        // The index is the count before the add, so keys are numbered from zero in registration
        // order: the first key gets 0 and the second gets 1. Dictionary.Add throws if the key is
        // repeated.
        _fkTables.Add(keyInFkTables, FkTables.Count);
        // A repeated alias throws here, after the key has already been added to the first
        // dictionary.
        _itemTypeByFkTableAlias.Add(tableAlias, itemType);
    }

    public int NotConditionsCount { get; set; }
    public InnovatorDBCommandParameterCollection DbCommandParameters { get; }

    public IQueryDataInfo ParentQueryDataInfo { get; set; }

    /// <summary>
    /// The parameter collection is created empty here, so parameters belong to this instance from
    /// construction.
    /// </summary>
    public DumbQueryDataInfo(ItemTypeInfo itemType)
    {
        DbCommandParameters = new InnovatorDBCommandParameterCollection();
        ItemType = itemType;
    }
}
