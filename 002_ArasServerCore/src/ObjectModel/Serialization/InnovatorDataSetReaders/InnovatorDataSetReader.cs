/*
 * Turns rows of a data set into ItemObject instances for one item type. The constructor works out
 * the property definitions once from the selected columns. ReadRow then builds an item from the
 * current row by handing each returnable column to its property's value setter, together with the
 * caches and services given at construction. ReadRow never calls MoveNext, so the caller steps
 * through the rows.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;
using static Aras.VisualBasic.CompilerServices.Conversions;

namespace Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;

internal class InnovatorDataSetReader
{
    private readonly ICacheItemType _cacheItemType;
    private readonly ICacheLifecycle _cacheLifecycle;
    private readonly ICacheList _cacheList;
    private readonly ICacheProperties _cacheProperties;
    private readonly ICacheSequence _cacheSequence;
    private readonly IErrorLookup _errorLookup;
    private readonly IGetItem _getItem;
    private readonly IGuidModule _guid;
    private readonly ItemTypeInfo _itemType;
    private readonly DataSetReaderOptions _options;

    /// <summary>
    /// Holds every selected column, including the ones ReadRow later skips, in the order their
    /// values are set.
    /// </summary>
    private readonly List<SelectedColumnInfo> _allColumnsInfo;
    /// <summary>
    /// Names are unique, ignoring case; this list is passed to every ItemObject the reader creates.
    /// </summary>
    private readonly List<IPropertyDefinition> _propertyDefinitions;
    private readonly ISessionI18nProvider _sessionI18NProvider;

    public InnovatorDataSetReader(
        ICacheItemType cacheItemType,
        ICacheLifecycle cacheLifecycle,
        ICacheList cacheList,
        ICacheProperties cacheProperties,
        ICacheSequence cacheSequence,
        IErrorLookup errorLookup,
        IGetItem getItem,
        IGuidModule guid,
        ItemTypeInfo itemType,
        List<SelectedColumnInfo> allColumnsInfo,
        DataSetReaderOptions options,
        ISessionI18nProvider sessionI18NProvider)
    {
        _cacheItemType = cacheItemType;
        _cacheLifecycle = cacheLifecycle;
        _cacheList = cacheList;
        _cacheProperties = cacheProperties;
        _cacheSequence = cacheSequence;
        _errorLookup = errorLookup;
        _getItem = getItem;
        _guid = guid;
        _itemType = itemType;
        _options = options;
        _sessionI18NProvider = sessionI18NProvider;
        _allColumnsInfo = allColumnsInfo;
        _propertyDefinitions = [];
        // Sub-select columns get the SelectSubList option, which can change the definition that
        // is produced.
        foreach (var columnInfo in _allColumnsInfo)
        {
            DataSetReaderOptions currentOptions = _options |
                (string.IsNullOrEmpty(columnInfo.SubSelectList) ? DataSetReaderOptions.None : DataSetReaderOptions.SelectSubList);
            var current_definition = columnInfo.Prop
                .GetDefinitionProviderInstance()
                .GetPropertyDefinition(cacheProperties, currentOptions);

            // When two columns yield definitions with the same name, such as "Name" and "name",
            // only the first one is kept, so the first column's options decide the definition.
            if (_propertyDefinitions.Any(definition =>
                string.Equals(current_definition.Name, definition.Name, System.StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            _propertyDefinitions.Add(current_definition);
        }
    }

    public ItemObject ReadRow(InnovatorDataSet rs)
    {
        if (rs == null)
        {
            throw new System.ArgumentNullException(nameof(rs));
        }

        var item_object = new ItemObject(_propertyDefinitions);

        item_object.Attributes["type"] = _itemType.Name;
        item_object.Attributes["typeId"] = _itemType.Id;
        // A missing or null id becomes an empty attribute rather than null.
        item_object.Attributes["id"] = rs.GetValue<string>("id") ?? string.Empty;

        // The id permission flag counts only when the value converts to exactly 1; 0 is the
        // fallback passed to the lookup.
        bool hasIdPermission = ToInteger(rs["id_$_permission", 0]) == 1;
        foreach (var currentColumnInfo in _allColumnsInfo)
        {
            // Columns marked not for return and federated properties are left off the item
            // entirely, though their definitions were still collected in the constructor.
            if (currentColumnInfo.IsNotForReturn || currentColumnInfo.Prop.IsFederated)
            {
                continue;
            }

            string propertyNameForItemObject = currentColumnInfo.Prop
                .GetDefinitionProviderInstance()
                .GetPropertyNameForItemObject();

            // Options are recomputed per column the same way as in the constructor, so the setter
            // sees the same flags the definition was built with.
            DataSetReaderOptions currentOptions = _options |
                (string.IsNullOrEmpty(currentColumnInfo.SubSelectList) ? DataSetReaderOptions.None : DataSetReaderOptions.SelectSubList);

            currentColumnInfo.Prop
                .GetValueSetterInstance(_sessionI18NProvider.GetSessionI18nContext())
                .SetToItemObject(
                    item_object,
                    _cacheItemType,
                    _cacheLifecycle,
                    _cacheList,
                    _cacheProperties,
                    _cacheSequence,
                    _errorLookup,
                    _getItem,
                    _guid,
                    currentOptions,
                    currentColumnInfo,
                    rs,
                    _itemType,
                    propertyNameForItemObject);

            // This runs after the setter, so for non-discoverable properties an id permission of 1
            // overwrites whatever is_null the setter wrote with "0".
            if (hasIdPermission && !currentColumnInfo.Prop.IsDiscoverable)
            {
                item_object.Property(currentColumnInfo.Prop.Name).Attributes["is_null"] = "0";
            }
        }

        return item_object;
    }
}
