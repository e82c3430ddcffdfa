/*
 * Provides last-modified dates for metadata kinds. Each kind is held as one cached entry under a
 * fixed key and loaded from the database on first use through ICache.CacheDriver. The attributes
 * pair every date type returned here with the Metadata segment. Callers pick a kind by name in
 * GetItemsMetadata, or use the dedicated methods for search mode, client methods and
 * classification trees. Every loader ignores the key list it receives.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core;

[CacheDependency(CacheSegmentType.Metadata, typeof(LastModifiedSearchModeDate), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(ItemTypeDates), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(ClientMethodDates), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(ClientMethodsDates), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(IdentityDates), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(ListDates), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(FormDates), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(RelationshipTypeDates), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(ConfigurableUiDates), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(ConfigurableUiControlsDates), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(PresentationConfigurationDates), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(CommandBarSectionDates), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(ConfigurableUiCommandDates), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(ContentTypeByDocumentItemTypeDates), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(XClassificationTreeDates), "GetItemTypeDependencies")]
[CacheDependency(CacheSegmentType.Metadata, typeof(LifeCycleStateDates), "GetItemTypeDependencies")]
internal class CacheDates : ICacheDates
{
    private readonly ICache _cache;
    private readonly IDatabase _database;

    public CacheDates(ICache cache, IDatabase database)
    {
        _cache = cache;
        _database = database;
    }

    // A single DateTime cached under its own key. Later calls return the cached value until the
    // entry is invalidated or rolled back.
    public DateTime GetLastModifiedSearchModeDate()
        => _cache.CacheDriver(LastModifiedSearchModeDate.GetKey(),
            list =>
                LastModifiedSearchModeDate.GetInstance(_database.InnDatabase)).Value;

    // Returns null for a null or empty type. Otherwise Enum.TryParse reads the name
    // case-sensitively and also accepts numeric strings, and a failed parse becomes Unknown.
    // Example: "Form" selects FormDates, while "form" or an unlisted name falls to the default arm
    // and returns ItemTypeDates instead of raising an error.
    public List<MetaDataDate> GetItemsMetadata(string? type) =>
        string.IsNullOrEmpty(type)
            ? null
            : (Enum.TryParse<CacheDatesType>(type, out var e) ? e : CacheDatesType.Unknown) switch
            {
                CacheDatesType.RelationshipType
                    => _cache.CacheDriver(RelationshipTypeDates.GetKey(),
                        list =>
                            RelationshipTypeDates.GetInstance(_database.InnDatabase)).Value,
                CacheDatesType.Form => _cache.CacheDriver(FormDates.GetKey(),
                    list => FormDates.GetInstance(_database.InnDatabase)).Value,
                CacheDatesType.List => _cache.CacheDriver(ListDates.GetKey(),
                    list => ListDates.GetInstance(_database.InnDatabase)).Value,
                CacheDatesType.Identity => _cache.CacheDriver(IdentityDates.GetKey(),
                    list => IdentityDates.GetInstance(_database.InnDatabase)).Value,
                CacheDatesType.Method => _cache.CacheDriver(ClientMethodDates.GetKey(),
                    list => ClientMethodDates.GetInstance(_database.InnDatabase)).Value,
                CacheDatesType.ConfigurableUI => _cache.CacheDriver(ConfigurableUiDates.GetKey(),
                    list => ConfigurableUiDates.GetInstance(_database.InnDatabase)).Value,
                CacheDatesType.ConfigurableUIControls =>
                    _cache.CacheDriver(ConfigurableUiControlsDates.GetKey(),
                        list =>
                            ConfigurableUiControlsDates.GetInstance(_database.InnDatabase)).Value,
                CacheDatesType.ConfigurableUICommands =>
                    _cache.CacheDriver(
                        ConfigurableUiCommandDates.GetKey(),
                        list =>
                            ConfigurableUiCommandDates.GetInstance(_database.InnDatabase)).Value,
                CacheDatesType.PresentationConfiguration =>
                    _cache.CacheDriver(
                        PresentationConfigurationDates.GetKey(),
                        list =>
                            PresentationConfigurationDates.GetInstance(_database.InnDatabase)).Value,
                CacheDatesType.CommandBarSection =>
                    _cache.CacheDriver(CommandBarSectionDates.GetKey(),
                        list =>
                            CommandBarSectionDates.GetInstance(_database.InnDatabase)).Value,
                CacheDatesType.ContentTypeByDocumentItemType =>
                    _cache.CacheDriver(
                        ContentTypeByDocumentItemTypeDates.GetKey(),
                        list =>
                            ContentTypeByDocumentItemTypeDates.GetInstance(_database.InnDatabase))
                        .Value,
                CacheDatesType.XClassificationTree =>
                    _cache.CacheDriver(XClassificationTreeDates.GetKey(),
                        list =>
                            XClassificationTreeDates.GetInstance(_database.InnDatabase)).Value,
                CacheDatesType.LifeCycleState =>
                    _cache.CacheDriver(LifeCycleStateDates.GetKey(),
                        list =>
                            LifeCycleStateDates.GetInstance(_database.InnDatabase)).Value,
                _ => _cache.CacheDriver(ItemTypeDates.GetKey(),
                    list => ItemTypeDates.GetInstance(_database.InnDatabase)).Value
            };

    // Reads the client methods date from its own cache entry, not from the Method arm's list.
    public DateTime GetLastModifiedClientMethodsDate()
        => _cache.CacheDriver(ClientMethodsDates.GetKey(),
            list => ClientMethodsDates.GetInstance(_database.InnDatabase)).Value;

    // Shares the cache entry of the XClassificationTree arm above, since both use
    // XClassificationTreeDates.GetKey. It reduces that list to the latest ModifiedOn, and
    // Enumerable.Max throws InvalidOperationException on an empty list.
    public DateTime GetLastModifiedXClassificationTreeDate()
        => _cache.CacheDriver(XClassificationTreeDates.GetKey(),
            list => XClassificationTreeDates.GetInstance(_database.InnDatabase)).Value.Max(metaDataDate => metaDataDate.ModifiedOn);
}
