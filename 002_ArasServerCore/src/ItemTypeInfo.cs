/*
 * Holds the cached description of one item type: its ids, labels, icons, permission and versioning
 * settings, and the ids of the polymorphic sources and related types it belongs to. Almost
 * everything is fixed by the internal constructor. The public three-argument constructor feeds
 * that constructor with defaults. Only DefaultPermissionId, SourceIdIfRelationship, OrderBy and
 * TeamId can change after construction. The static GetKey and GetItemTypeDependencies build the
 * cache key and the item type region for an entry, and GetGuidsItemDependsOn lists the item ids
 * the entry depends on. HasTable and HideItemTypeInstancesInWhereUsedAndStructure are virtual so
 * subclasses can replace them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aras.IOME;
using Aras.Net;

namespace Aras.Server.Core
{
  [Serializable]
  public class ItemTypeInfo : ICacheable
  {
    /// <summary>
    /// Backing field for DefaultPermissionId. No constructor touches it, so it stays null until a
    /// caller assigns it.
    /// </summary>
    private string _defaultPermissionId = null;

    internal string LabelPlural { get; }

    internal string CloseIcon { get; }

    internal string LargeIcon { get; }

    internal string PermissionId { get; }

    internal string Class_structure { get; }

    internal string StructureView { get; }

    internal string KeyedName { get; }

    internal bool Core { get; }

    internal bool HideWhereUsed { get; }

    internal bool UseSrcAccess { get; }

    internal int DefaultPageSize { get; }

    internal ClassableStrings CanAddIdentityIDs { get; }

    /// <summary>
    /// Not taken by any constructor and settable at any time. GetGuidsItemDependsOn reads whatever
    /// value it holds when called.
    /// </summary>
    internal string SourceIdIfRelationship { get; set; }

    /// <summary>
    /// Never set by a constructor, so it is null until a caller assigns a list.
    /// </summary>
    internal List<string> OrderBy { get; set; }

    internal bool AllowPrivatePermission { get; }

    internal ClassStructure ClassStructure { get; }

    internal ItemsAffectedByFloating ItemsAffectedByFloating { get; }

    internal string DefaultPermissionId
    {
      get => _defaultPermissionId;
      set => _defaultPermissionId = value;
    }

    internal bool EnforceDiscovery { get; }

    internal string HistoryTemplateId { get; }

    internal string Id { get; }

    internal ImplementationType ImplementationType { get; }

    internal string InstanceData { get; }

    internal bool IsDependent { get; }

    internal bool IsRelationship { get; }

    /// <summary>
    /// False when MorphaeSourceIds is null, which the public constructor and the defaults leave it
    /// as.
    /// </summary>
    internal bool IsUsedInPolymorphic => MorphaeSourceIds != null && MorphaeSourceIds.Any();

    internal bool IsVersionable { get; }

    internal bool IsRelationshipAndUseSrcAccess => IsRelationship && UseSrcAccess;

    internal string Label { get; }

    internal ClassableStrings LCMapIDs { get; }

    internal IReadOnlyCollection<string> MorphaeSourceIds { get; }

    internal IReadOnlyCollection<string> MorphaeRelatedIds { get; }

    internal string Name { get; }

    internal string OpenIcon { get; }

    internal IList<string> PossibleIDsInPropertyDataSource
    {
      get
      {
        // Builds a new list on every read, with this type's Id first and then any morphae source
        // ids. For Id A and sources B and C, the result is A, B, C. Changing the returned list
        // does not affect this object.
        var possibleIDsInPropertyDataSource = new List<string>(1) { this.Id };
        if (MorphaeSourceIds != null && MorphaeSourceIds.Any())
          possibleIDsInPropertyDataSource.AddRange(MorphaeSourceIds);
        return possibleIDsInPropertyDataSource;
      }
    }

    internal string Revisions { get; }

    internal string TeamId { get; set; }

    internal bool UnlockOnLogout { get; }

    internal VersioningDisciplineType VersioningDisciplineType { get; }

    internal VersioningDiscipline VersioningDiscipline { get; }

    internal bool VersionItemOnPropertyFloat { get; }

    /// <summary>
    /// The base answer is false. ItemTypeFileContainerLocatorInfo overrides it to return true.
    /// </summary>
    internal virtual bool HideItemTypeInstancesInWhereUsedAndStructure => false;

    /// <summary>
    /// True only for the Table and Federated implementation types. ItemTypeSecureMessageInfo
    /// overrides it to return false whatever the implementation type.
    /// </summary>
    internal virtual bool HasTable => (this.ImplementationType == ImplementationType.Table || this.ImplementationType == ImplementationType.Federated);

    /// <summary>
    /// Sets only Id, Name and InstanceData. Everything else takes a fixed default: Table
    /// implementation, AllItems floating scope, page size -1, an empty-string history template,
    /// VersioningDisciplineType.None, and null or false for the rest.
    /// </summary>
    public ItemTypeInfo(string id, string name, string instanceData) :
      this(
        ImplementationType.Table,
        id,
        ItemsAffectedByFloating.AllItems,
        name,
        false,
        null,
        null,
        false,
        -1,
        false,
        instanceData,
        false,
        false,
        false,
        null,
        null,
        null,
        null,
        VersioningDisciplineType.None,
        null,
        null,
        null,
        "",
        null,
        false,
        false,
        false,
        false,
        null,
        null,
        null,
        null,
        null,
        null)
    { }

    internal ItemTypeInfo(
      ImplementationType implementationType = ImplementationType.Table,
      string id = null,
      ItemsAffectedByFloating itemsAffectedByFloating = ItemsAffectedByFloating.AllItems,
      string name = null,
      bool allowPrivatePermission = false,
      string class_structure = null,
      string closeIcon = null,
      bool core = false,
      int defaultPageSize = -1,
      bool hideWhereUsed = false,
      string instanceData = null,
      bool isDependent = false,
      bool isRelationship = false,
      bool isVersionable = false,
      string keyedName = null,
      string label = null,
      string labelPlural = null,
      string largeIcon = null,
      VersioningDisciplineType versioningDisciplineType = VersioningDisciplineType.None,
      string openIcon = null,
      string permissionId = null,
      string revisions = null,
      string historyTemplateId = "",
      string structureView = null,
      bool unlockOnLogout = false,
      bool useSrcAccess = false,
      bool enforceDiscovery = false,
      bool versionItemOnPropertyFloat = false,
      ClassStructure classStructure = null,
      ClassableStrings canAddIdentityIDs = null,
      ClassableStrings lCMapIDs = null,
      IReadOnlyCollection<string> morphaeRelatedIds = null,
      IReadOnlyCollection<string> morphaeSourceIds = null,
      string teamId = null)
    {
      this.ImplementationType = implementationType;
      this.Id = id;
      this.ItemsAffectedByFloating = itemsAffectedByFloating;
      this.Name = name;
      this.AllowPrivatePermission = allowPrivatePermission;
      this.Class_structure = class_structure;
      this.CloseIcon = closeIcon;
      this.Core = core;
      this.DefaultPageSize = defaultPageSize;
      this.HideWhereUsed = hideWhereUsed;
      this.InstanceData = instanceData;
      this.IsDependent = isDependent;
      this.IsRelationship = isRelationship;
      this.IsVersionable = isVersionable;
      this.KeyedName = keyedName;
      this.Label = label;
      this.LabelPlural = labelPlural;
      this.LargeIcon = largeIcon;
      this.VersioningDisciplineType = versioningDisciplineType;
      // The discipline object is derived once, here, from isVersionable and the discipline type.
      // Both inputs are get-only, so it never needs recomputing.
      this.VersioningDiscipline = new VersioningDisciplineFactory().Create(isVersionable, versioningDisciplineType);
      this.OpenIcon = openIcon;
      this.PermissionId = permissionId;
      this.Revisions = revisions;
      this.HistoryTemplateId = historyTemplateId;
      this.StructureView = structureView;
      this.UnlockOnLogout = unlockOnLogout;
      this.UseSrcAccess = useSrcAccess;
      this.EnforceDiscovery = enforceDiscovery;
      this.VersionItemOnPropertyFloat = versionItemOnPropertyFloat;
      this.ClassStructure = classStructure;
      this.CanAddIdentityIDs = canAddIdentityIDs;
      this.LCMapIDs = lCMapIDs;
      this.MorphaeRelatedIds = morphaeRelatedIds;
      this.MorphaeSourceIds = morphaeSourceIds;
      this.TeamId = teamId;
    }

    /// <summary>
    /// Falls back to Name only when Label is null. An empty Label is returned as it is.
    /// </summary>
    internal string GetLabelForDisplay() => this.Label ?? this.Name;

    internal static CacheItemTypeRegion GetItemTypeDependencies() =>
      new CacheItemTypeRegion(
        new[] { "Allowed Permission", "ItemType" });

    /// <summary>
    /// The key is the pair "GetItemType" and the id. The capacity of 3 leaves one slot unused.
    /// </summary>
    internal static ArrayList GetKey(string id) =>
      new ArrayList(3) { "GetItemType", id };

    public string[] GetGuidsItemDependsOn()
    {
      // Capacity is own Id plus one spare slot for the source id, plus both morphae lists; for
      // example 3 source and 2 related ids give 7. A null list counts as empty.
      var guidsItemDependsOn = new List<string>(checked(2 + (MorphaeSourceIds?.Count ?? 0) + (MorphaeRelatedIds?.Count ?? 0)))
      {
        this.Id,
      };
      guidsItemDependsOn.AddRange(this.MorphaeSourceIds ?? Enumerable.Empty<string>());
      guidsItemDependsOn.AddRange(this.MorphaeRelatedIds ?? Enumerable.Empty<string>());
      // Only a relationship type that uses source access depends on its source type. In that case
      // the source id goes last, after the morphae ids.
      if (this.IsRelationshipAndUseSrcAccess)
        guidsItemDependsOn.Add(this.SourceIdIfRelationship);
      return guidsItemDependsOn.ToArray();
    }
  }
}
