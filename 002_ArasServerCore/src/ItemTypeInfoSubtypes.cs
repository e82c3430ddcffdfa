/*
 * Defines eight serializable subclasses of ItemTypeInfo that add no state of their own. Each
 * constructor takes the same 34 optional parameters as the base internal constructor and forwards
 * them unchanged and in the same order, so ItemTypeInfo computes every property and derived value.
 * The subclasses differ from the base only in their runtime type and, for two of them, in one
 * overridden virtual property. ItemTypeFileContainerLocatorInfo reports its instances as hidden
 * from where-used and structure views, and ItemTypeSecureMessageInfo reports that it has no table.
 * The defaults for implementationType and versioningDisciplineType are written as default(...)
 * instead of the named members the base uses.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    /// <summary>
    /// Has no members beyond its constructor, so it behaves exactly like ItemTypeInfo, including
    /// HasTable and the where-used flag. Its distinct runtime type is the only thing that sets it
    /// apart.
    /// </summary>
    [Serializable]
    internal class ItemTypeAccessInfo : ItemTypeInfo
    {
        /// <summary>
        /// The base constructor defaults to ImplementationType.Table and
        /// VersioningDisciplineType.None, but this one defaults both enums to their zero values. An
        /// argument omitted here therefore reaches the base as the zero value, not as the base's
        /// named default.
        /// </summary>
        internal ItemTypeAccessInfo(
            ImplementationType implementationType = default(ImplementationType),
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
            VersioningDisciplineType versioningDisciplineType = default(VersioningDisciplineType),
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
            string teamId = null) : base(
                    implementationType
                    , id
                    , itemsAffectedByFloating
                    , name
                    , allowPrivatePermission
                    , class_structure
                    , closeIcon
                    , core
                    , defaultPageSize
                    , hideWhereUsed
                    , instanceData
                    , isDependent
                    , isRelationship
                    , isVersionable
                    , keyedName
                    , label
                    , labelPlural
                    , largeIcon
                    , versioningDisciplineType
                    , openIcon
                    , permissionId
                    , revisions
                    , historyTemplateId
                    , structureView
                    , unlockOnLogout
                    , useSrcAccess
                    , enforceDiscovery
                    , versionItemOnPropertyFloat
                    , classStructure
                    , canAddIdentityIDs
                    , lCMapIDs
                    , morphaeRelatedIds
                    , morphaeSourceIds
                    , teamId)
        {
            // this constructor is intentionally left blank
        }

    }

    /// <summary>
    /// Another subclass with no members of its own. Every inherited virtual keeps its base result:
    /// HasTable follows the implementation type, and instances are not hidden from where-used or
    /// structure.
    /// </summary>
    [Serializable]
    internal class ItemTypeAllowedPermissionInfo : ItemTypeInfo
    {
        /// <summary>
        /// Forwards all 34 arguments to ItemTypeInfo in declaration order. The base derives
        /// VersioningDiscipline from isVersionable and versioningDisciplineType at this point, so
        /// both must be right at construction; neither can be changed afterwards.
        /// </summary>
        internal ItemTypeAllowedPermissionInfo(
            ImplementationType implementationType = default(ImplementationType),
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
            VersioningDisciplineType versioningDisciplineType = default(VersioningDisciplineType),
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
            string teamId = null) : base(
                    implementationType
                    , id
                    , itemsAffectedByFloating
                    , name
                    , allowPrivatePermission
                    , class_structure
                    , closeIcon
                    , core
                    , defaultPageSize
                    , hideWhereUsed
                    , instanceData
                    , isDependent
                    , isRelationship
                    , isVersionable
                    , keyedName
                    , label
                    , labelPlural
                    , largeIcon
                    , versioningDisciplineType
                    , openIcon
                    , permissionId
                    , revisions
                    , historyTemplateId
                    , structureView
                    , unlockOnLogout
                    , useSrcAccess
                    , enforceDiscovery
                    , versionItemOnPropertyFloat
                    , classStructure
                    , canAddIdentityIDs
                    , lCMapIDs
                    , morphaeRelatedIds
                    , morphaeSourceIds
                    , teamId)
        {
            // this constructor is intentionally left blank
        }

    }

    /// <summary>
    /// The only subclass that changes HideItemTypeInstancesInWhereUsedAndStructure. Its HasTable
    /// still comes from the base, so it depends on the implementation type passed in.
    /// </summary>
    [Serializable]
    internal class ItemTypeFileContainerLocatorInfo : ItemTypeInfo
    {
        /// <summary>
        /// Pass-through constructor. As in the base, defaultPageSize defaults to -1 and
        /// historyTemplateId to an empty string rather than null, so an omitted history template is
        /// stored as empty text.
        /// </summary>
        internal ItemTypeFileContainerLocatorInfo(
            ImplementationType implementationType = default(ImplementationType),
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
            VersioningDisciplineType versioningDisciplineType = default(VersioningDisciplineType),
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
            string teamId = null) : base(
                    implementationType
                    , id
                    , itemsAffectedByFloating
                    , name
                    , allowPrivatePermission
                    , class_structure
                    , closeIcon
                    , core
                    , defaultPageSize
                    , hideWhereUsed
                    , instanceData
                    , isDependent
                    , isRelationship
                    , isVersionable
                    , keyedName
                    , label
                    , labelPlural
                    , largeIcon
                    , versioningDisciplineType
                    , openIcon
                    , permissionId
                    , revisions
                    , historyTemplateId
                    , structureView
                    , unlockOnLogout
                    , useSrcAccess
                    , enforceDiscovery
                    , versionItemOnPropertyFloat
                    , classStructure
                    , canAddIdentityIDs
                    , lCMapIDs
                    , morphaeRelatedIds
                    , morphaeSourceIds
                    , teamId)
        {
            // this constructor is intentionally left blank
        }

        /// <summary>
        /// Always true for every instance, whatever the constructor received; the base returns
        /// false.
        /// </summary>
        internal override bool HideItemTypeInstancesInWhereUsedAndStructure => true;
    }

    /// <summary>
    /// Subclass with no members of its own. IsRelationshipAndUseSrcAccess and GetGuidsItemDependsOn
    /// come unchanged from the base, so its dependency ids include the source id only when
    /// isRelationship and useSrcAccess are both passed as true.
    /// </summary>
    [Serializable]
    internal class ItemTypeItemTypeInfo : ItemTypeInfo
    {
        /// <summary>
        /// Pass-through constructor. teamId is stored as given, but unlike most values fixed here
        /// it stays settable afterwards through the inherited TeamId property.
        /// </summary>
        internal ItemTypeItemTypeInfo(
            ImplementationType implementationType = default(ImplementationType),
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
            VersioningDisciplineType versioningDisciplineType = default(VersioningDisciplineType),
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
            string teamId = null) : base(
                    implementationType
                    , id
                    , itemsAffectedByFloating
                    , name
                    , allowPrivatePermission
                    , class_structure
                    , closeIcon
                    , core
                    , defaultPageSize
                    , hideWhereUsed
                    , instanceData
                    , isDependent
                    , isRelationship
                    , isVersionable
                    , keyedName
                    , label
                    , labelPlural
                    , largeIcon
                    , versioningDisciplineType
                    , openIcon
                    , permissionId
                    , revisions
                    , historyTemplateId
                    , structureView
                    , unlockOnLogout
                    , useSrcAccess
                    , enforceDiscovery
                    , versionItemOnPropertyFloat
                    , classStructure
                    , canAddIdentityIDs
                    , lCMapIDs
                    , morphaeRelatedIds
                    , morphaeSourceIds
                    , teamId)
        {
            // this constructor is intentionally left blank
        }

    }

    /// <summary>
    /// Subclass with no members of its own. IsUsedInPolymorphic and PossibleIDsInPropertyDataSource
    /// depend only on the morphaeSourceIds given to its constructor.
    /// </summary>
    [Serializable]
    internal class ItemTypeItemTypeLifeCycleInfo : ItemTypeInfo
    {
        /// <summary>
        /// Pass-through constructor. The morphae collections may be left null: the base treats null
        /// as empty when it builds dependency ids, and then reports IsUsedInPolymorphic as false.
        /// </summary>
        internal ItemTypeItemTypeLifeCycleInfo(
            ImplementationType implementationType = default(ImplementationType),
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
            VersioningDisciplineType versioningDisciplineType = default(VersioningDisciplineType),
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
            string teamId = null) : base(
                    implementationType
                    , id
                    , itemsAffectedByFloating
                    , name
                    , allowPrivatePermission
                    , class_structure
                    , closeIcon
                    , core
                    , defaultPageSize
                    , hideWhereUsed
                    , instanceData
                    , isDependent
                    , isRelationship
                    , isVersionable
                    , keyedName
                    , label
                    , labelPlural
                    , largeIcon
                    , versioningDisciplineType
                    , openIcon
                    , permissionId
                    , revisions
                    , historyTemplateId
                    , structureView
                    , unlockOnLogout
                    , useSrcAccess
                    , enforceDiscovery
                    , versionItemOnPropertyFloat
                    , classStructure
                    , canAddIdentityIDs
                    , lCMapIDs
                    , morphaeRelatedIds
                    , morphaeSourceIds
                    , teamId)
        {
            // this constructor is intentionally left blank
        }

    }

    /// <summary>
    /// Subclass with no members of its own. GetLabelForDisplay still falls back to the name passed
    /// here when label is null.
    /// </summary>
    [Serializable]
    internal class ItemTypePropertyInfo : ItemTypeInfo
    {
        /// <summary>
        /// Pass-through constructor. Every parameter is optional, so a call with no arguments
        /// yields an instance whose Id and Name are null. GetGuidsItemDependsOn then returns null
        /// as its first entry.
        /// </summary>
        internal ItemTypePropertyInfo(
            ImplementationType implementationType = default(ImplementationType),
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
            VersioningDisciplineType versioningDisciplineType = default(VersioningDisciplineType),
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
            string teamId = null) : base(
                    implementationType
                    , id
                    , itemsAffectedByFloating
                    , name
                    , allowPrivatePermission
                    , class_structure
                    , closeIcon
                    , core
                    , defaultPageSize
                    , hideWhereUsed
                    , instanceData
                    , isDependent
                    , isRelationship
                    , isVersionable
                    , keyedName
                    , label
                    , labelPlural
                    , largeIcon
                    , versioningDisciplineType
                    , openIcon
                    , permissionId
                    , revisions
                    , historyTemplateId
                    , structureView
                    , unlockOnLogout
                    , useSrcAccess
                    , enforceDiscovery
                    , versionItemOnPropertyFloat
                    , classStructure
                    , canAddIdentityIDs
                    , lCMapIDs
                    , morphaeRelatedIds
                    , morphaeSourceIds
                    , teamId)
        {
            // this constructor is intentionally left blank
        }

    }

    /// <summary>
    /// Subclass with no members of its own. Its isRelationship argument feeds IsRelationship and,
    /// combined with useSrcAccess, IsRelationshipAndUseSrcAccess, exactly as in the base.
    /// </summary>
    [Serializable]
    internal class ItemTypeRelationshipTypeInfo : ItemTypeInfo
    {
        /// <summary>
        /// Pass-through constructor. The base stores the collection arguments by reference, so
        /// later changes to a mutable collection passed in also change this object's morphae ids.
        /// </summary>
        internal ItemTypeRelationshipTypeInfo(
            ImplementationType implementationType = default(ImplementationType),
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
            VersioningDisciplineType versioningDisciplineType = default(VersioningDisciplineType),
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
            string teamId = null) : base(
                    implementationType
                    , id
                    , itemsAffectedByFloating
                    , name
                    , allowPrivatePermission
                    , class_structure
                    , closeIcon
                    , core
                    , defaultPageSize
                    , hideWhereUsed
                    , instanceData
                    , isDependent
                    , isRelationship
                    , isVersionable
                    , keyedName
                    , label
                    , labelPlural
                    , largeIcon
                    , versioningDisciplineType
                    , openIcon
                    , permissionId
                    , revisions
                    , historyTemplateId
                    , structureView
                    , unlockOnLogout
                    , useSrcAccess
                    , enforceDiscovery
                    , versionItemOnPropertyFloat
                    , classStructure
                    , canAddIdentityIDs
                    , lCMapIDs
                    , morphaeRelatedIds
                    , morphaeSourceIds
                    , teamId)
        {
            // this constructor is intentionally left blank
        }

    }

    /// <summary>
    /// Subclass whose only change is HasTable. Every other member, including ImplementationType, is
    /// inherited and reports what the constructor received.
    /// </summary>
    [Serializable]
    internal class ItemTypeSecureMessageInfo : ItemTypeInfo
    {
        /// <summary>
        /// Pass-through constructor. The implementationType given is still stored and visible
        /// through ImplementationType, even though HasTable ignores it for this class.
        /// </summary>
        internal ItemTypeSecureMessageInfo(
            ImplementationType implementationType = default(ImplementationType),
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
            VersioningDisciplineType versioningDisciplineType = default(VersioningDisciplineType),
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
            string teamId = null) : base(
                    implementationType
                    , id
                    , itemsAffectedByFloating
                    , name
                    , allowPrivatePermission
                    , class_structure
                    , closeIcon
                    , core
                    , defaultPageSize
                    , hideWhereUsed
                    , instanceData
                    , isDependent
                    , isRelationship
                    , isVersionable
                    , keyedName
                    , label
                    , labelPlural
                    , largeIcon
                    , versioningDisciplineType
                    , openIcon
                    , permissionId
                    , revisions
                    , historyTemplateId
                    , structureView
                    , unlockOnLogout
                    , useSrcAccess
                    , enforceDiscovery
                    , versionItemOnPropertyFloat
                    , classStructure
                    , canAddIdentityIDs
                    , lCMapIDs
                    , morphaeRelatedIds
                    , morphaeSourceIds
                    , teamId)
        {
            // this constructor is intentionally left blank
        }

        /// <summary>
        /// Always false, replacing the base check that returns true for Table and Federated. For
        /// example, an instance built with ImplementationType.Table still reports no table.
        /// </summary>
        internal override bool HasTable => false;
    }
}
