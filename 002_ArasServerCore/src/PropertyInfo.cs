/*
 * Holds one property definition in two layers. Id, IsExtended, Label, DefaultValue, IsRequired and
 * Readonly are copied out of a PropertyInfoDescriptor when the object is built and can be
 * reassigned; every other value is read from the descriptor on each access. The named-argument
 * constructor builds the descriptor and passes it on. The translation constructor copies another
 * property's descriptor with four values replaced and records the translation, which is the only
 * thing that fills the language members. Virtual members let subclasses supply their own values,
 * while the non-virtual ones always come from the descriptor.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    /// <summary>
    /// The definition of one property of an item type, as read from its Property item. Subclasses
    /// by data type change how the property is selected and stored; AllowedXProperty forwards every
    /// value to its xProperty definition.
    /// </summary>
    [Serializable]
    internal class PropertyInfo
    {
        /// <summary>
        /// Names of the properties whose value the server keeps itself, so a request cannot write
        /// them.
        /// </summary>
        private static readonly HashSet<string> NotUpdatableProperties = new HashSet<string>(StringComparer.Ordinal)
        {
            "id", "config_id", "keyed_name", "created_by_id", "created_on", "modified_by_id", "modified_on",
            "generation", "is_current", "is_released", "major_rev", "minor_rev", "new_version", "relationship_id",
            "locked_by_id", "current_state", "state", "release_date", "superseded_date",
        };

        /// <summary>
        /// Takes two properties as equal when their ids are, ignoring case.
        /// </summary>
        internal static readonly IEqualityComparer<PropertyInfo> IdComparer = EqualityComparer<PropertyInfo>.Create(
            (x, y) => string.Equals(x?.Id, y?.Id, StringComparison.OrdinalIgnoreCase),
            property => StringComparer.OrdinalIgnoreCase.GetHashCode(property.Id ?? string.Empty));

        /// <summary>
        /// Source of every value that is not copied into a settable property; the protected
        /// parameterless constructor leaves it null.
        /// </summary>
        private readonly PropertyInfoDescriptor _descriptor;

        /// <summary>
        /// Set only on the entry of one language of a multilingual property.
        /// </summary>
        private readonly PropertyTranslationsList.TranslationInfo _translation;

        /// <summary>
        /// For subclasses that take their values from elsewhere; every value reads empty.
        /// </summary>
        protected PropertyInfo()
        {
        }

        /// <summary>
        /// Both other internal constructors chain here, so every instance built with a descriptor
        /// starts from the same copied values.
        /// </summary>
        internal PropertyInfo(PropertyInfoDescriptor descriptor)
        {
            _descriptor = descriptor;
            // These six values become independent of the descriptor. Assigning Id or Label later
            // changes what this object reports but not _descriptor, and a translation entry built
            // from this object takes them from the descriptor, not from these properties.
            Id = descriptor.Id;
            IsExtended = descriptor.IsExtended;
            Label = descriptor.Label;
            DefaultValue = descriptor.DefaultValue;
            IsRequired = descriptor.IsRequired;
            Readonly = descriptor.ReadOnly;
        }

        /// <summary>
        /// Every argument is optional, so callers name only what they know; the values go through a
        /// descriptor with the same rules for extended properties.
        /// </summary>
        internal PropertyInfo(
            string behavior = null,
            int? categoryBy = null,
            string classPath = null,
            string columnAlignment = null,
            int? columnWidth = null,
            string configId = null,
            string createdById = null,
            string css = null,
            string currentState = null,
            string dataSource = null,
            InnovatorDataType dataType = default,
            bool isFederated = false,
            string defaultSearch = null,
            string defaultValue = null,
            string foreignProperty = null,
            int? generation = null,
            string helpText = null,
            string helpTooltip = null,
            string id = null,
            bool isCurrent = false,
            bool isExtended = false,
            bool isHidden = false,
            bool isHidden2 = false,
            bool isIndexed = false,
            bool isKeyed = false,
            bool isMultiValued = false,
            bool isReleased = false,
            bool isRequired = false,
            string itemBehavior = null,
            string keyedName = null,
            int? keyedNameOrder = null,
            string label = null,
            string lockedById = null,
            string majorRev = null,
            string managedById = null,
            int? maxRange = null,
            string minorRev = null,
            int? minRange = null,
            string modifiedById = null,
            string name = null,
            bool notLockable = false,
            string orderBy = null,
            string ownedById = null,
            string pattern = null,
            string permissionId = null,
            int? prec = null,
            string privatePermissionBehavior = null,
            bool rangeInclusive = false,
            bool readOnly = false,
            string relatedId = null,
            int? scale = null,
            int? sortOrder = null,
            string sourceId = null,
            string state = null,
            string storageTable = null,
            int? storedLength = null,
            string teamId = null,
            bool trackHistory = false,
            string xPath = null)
            : this(new PropertyInfoDescriptor(
                behavior: behavior, categoryBy: categoryBy, classPath: classPath, columnAlignment: columnAlignment,
                columnWidth: columnWidth, configId: configId, createdById: createdById, css: css,
                currentState: currentState, dataSource: dataSource, dataType: dataType, isFederated: isFederated,
                defaultSearch: defaultSearch, defaultValue: defaultValue, foreignProperty: foreignProperty,
                generation: generation, helpText: helpText, helpTooltip: helpTooltip, id: id, isCurrent: isCurrent,
                isExtended: isExtended, isHidden: isHidden, isHidden2: isHidden2, isIndexed: isIndexed, isKeyed: isKeyed,
                isMultiValued: isMultiValued, isReleased: isReleased, isRequired: isRequired, itemBehavior: itemBehavior,
                keyedName: keyedName, keyedNameOrder: keyedNameOrder, label: label, lockedById: lockedById,
                majorRev: majorRev, managedById: managedById, maxRange: maxRange, minorRev: minorRev, minRange: minRange,
                modifiedById: modifiedById, name: name, notLockable: notLockable, orderBy: orderBy, ownedById: ownedById,
                pattern: pattern, permissionId: permissionId, prec: prec, privatePermissionBehavior: privatePermissionBehavior,
                rangeInclusive: rangeInclusive, readOnly: readOnly, relatedId: relatedId, scale: scale, sortOrder: sortOrder,
                sourceId: sourceId, state: state, storageTable: storageTable, storedLength: storedLength, teamId: teamId,
                trackHistory: trackHistory, xPath: xPath))
        {
        }

        /// <summary>
        /// The entry of one language of a multilingual property: a copy of the property under the
        /// translation's column name, XPath, data type and default value.
        /// </summary>
        internal PropertyInfo(PropertyTranslationsList.TranslationInfo translation, PropertyInfo property)
            : this(property._descriptor with { Name = translation.Name, Xpath = translation.XPath, DataType = translation.DataType, DefaultValue = translation.DefaultValue })
        {
            // Assigned after the chained constructor has run on a with-copy of the source
            // descriptor. The source property is left unchanged, and the entry shares every other
            // descriptor value with it, such as Scale, ItemBehavior and IsRequired.
            _translation = translation;
        }

        /// <summary>
        /// The setter is internal, so code in the assembly can change the id after construction;
        /// IdComparer compares this value, not the descriptor's.
        /// </summary>
        internal string Id { get; set; }

        /// <summary>
        /// The definition providers read this value: a required property that is extended still
        /// gets a nullable definition.
        /// </summary>
        internal bool IsExtended { get; set; }

        /// <summary>
        /// These four protected internal virtual members can be replaced in two ways: a subclass
        /// overrides the getter or assigns through the protected setter.
        /// </summary>
        protected internal virtual string Label { get; protected set; }

        protected internal virtual string DefaultValue { get; protected set; }

        protected internal virtual bool IsRequired { get; protected set; }

        /// <summary>
        /// Named Readonly here while the descriptor member and the constructor argument use
        /// ReadOnly; it holds the value copied at construction.
        /// </summary>
        protected internal virtual bool Readonly { get; protected set; }

        /// <summary>
        /// From here the virtual members read the descriptor on every access, with no copy. A
        /// translation entry therefore reports the translation's data type here, and its column
        /// name and XPath in Name and Xpath.
        /// </summary>
        internal virtual InnovatorDataType DataType => _descriptor.DataType;

        /// <summary>
        /// Scale and Prec are nullable and read null when the descriptor holds no number.
        /// </summary>
        internal virtual int? Scale => _descriptor.Scale;

        internal virtual int? Prec => _descriptor.Prec;

        internal virtual string OrderBy => _descriptor.OrderBy;

        internal virtual string ItemBehavior => _descriptor.ItemBehavior;

        internal virtual string SourceId => _descriptor.SourceId;

        internal virtual string LockedById => _descriptor.LockedById;

        internal virtual string ManagedById => _descriptor.ManagedById;

        internal virtual string ClassPath => _descriptor.ClassPath;

        internal virtual string ConfigId => _descriptor.ConfigId;

        internal virtual string CreatedById => _descriptor.CreatedById;

        internal virtual string CurrentState => _descriptor.CurrentState;

        internal virtual string DataSource => _descriptor.DataSource;

        internal virtual string ForeignProperty => _descriptor.ForeignProperty;

        internal virtual string ModifiedById => _descriptor.ModifiedById;

        /// <summary>
        /// Null when the descriptor has no name; IsSystem and NotUpdatable then report false
        /// instead of matching.
        /// </summary>
        internal virtual string Name => _descriptor.Name;

        internal virtual string Xpath => _descriptor.Xpath;

        internal virtual string OwnedById => _descriptor.OwnedById;

        internal virtual string Pattern => _descriptor.Pattern;

        internal virtual string PermissionId => _descriptor.PermissionId;

        internal virtual string RelatedId => _descriptor.RelatedId;

        internal virtual string TeamId => _descriptor.TeamId;

        internal virtual string HelpTooltip => _descriptor.HelpTooltip;

        internal virtual string PrivatePermissionBehavior => _descriptor.PrivatePermissionBehavior;

        internal virtual string StorageTable => _descriptor.StorageTable;

        internal virtual bool IsHidden2 => _descriptor.IsHidden2;

        internal virtual bool IsKeyed => _descriptor.IsKeyed;

        internal virtual bool IsIndexed => _descriptor.IsIndexed;

        internal virtual bool TrackHistory => _descriptor.TrackHistory;

        /// <summary>
        /// Not among the named constructor's arguments, so its value depends on the descriptor
        /// alone.
        /// </summary>
        internal virtual bool IsDiscoverable => _descriptor.IsDiscoverable;

        /// <summary>
        /// Whether the value is a column of the item's table; types kept elsewhere override this.
        /// </summary>
        internal virtual bool CanBeSelectedFromDatabase => true;

        /// <summary>
        /// One of the standard properties every item type has; matched by name, ignoring case.
        /// </summary>
        internal virtual bool IsSystem => Name != null && Constants.SystemProperties.IsMatch(Name);

        /// <summary>
        /// Properties the server maintains itself; matched by name.
        /// </summary>
        internal virtual bool NotUpdatable => Name != null && NotUpdatableProperties.Contains(Name);

        #region Translations of a multilingual property

        /// <summary>
        /// True only for an object built by the translation constructor, unless overridden. For any
        /// other object the language members below read null and LangIsDefault reads false.
        /// </summary>
        internal virtual bool IsTranslation => _translation != null;

        /// <summary>
        /// Each language member forwards the translation record's value, so entries of the same
        /// multilingual property differ only here and in the four replaced descriptor values.
        /// </summary>
        internal virtual string MlPropName => _translation?.MlPropName;

        internal virtual string LangId => _translation?.LangId;

        internal virtual string LangCode => _translation?.LangCode;

        /// <summary>
        /// Needs the explicit null check because it returns a plain bool rather than a nullable
        /// one.
        /// </summary>
        internal virtual bool LangIsDefault => _translation != null && _translation.LangIsDefault;

        internal virtual string LangName => _translation?.LangName;

        internal virtual string LangSuffix => _translation?.LangSuffix;

        internal virtual string LangCollation => _translation?.LangCollation;

        /// <summary>
        /// Null at this level; a value comes only from an override.
        /// </summary>
        internal virtual string Type => null;

        #endregion

        /// <summary>
        /// From here the members are not virtual, so subclasses cannot replace them; they read
        /// _descriptor directly and need a descriptor to have been supplied.
        /// </summary>
        internal string Behavior => _descriptor.Behavior;

        internal int? CategoryBy => _descriptor.CategoryBy;

        internal string ColumnAlignment => _descriptor.ColumnAlignment;

        internal int? ColumnWidth => _descriptor.ColumnWidth;

        internal string Css => _descriptor.Css;

        internal string DefaultSearch => _descriptor.DefaultSearch;

        internal int? Generation => _descriptor.Generation;

        internal string HelpText => _descriptor.HelpText;

        /// <summary>
        /// IsCurrent, IsReleased and the other plain bool flags below default to false in the named
        /// constructor when no argument is given.
        /// </summary>
        internal bool IsCurrent => _descriptor.IsCurrent;

        internal bool IsFederated => _descriptor.IsFederated;

        internal bool IsHidden => _descriptor.IsHidden;

        internal bool IsMultiValued => _descriptor.IsMultiValued;

        internal bool IsReleased => _descriptor.IsReleased;

        internal string KeyedName => _descriptor.KeyedName;

        internal int? KeyedNameOrder => _descriptor.KeyedNameOrder;

        internal string MajorRev => _descriptor.MajorRev;

        internal int? MaxRange => _descriptor.MaxRange;

        internal string MinorRev => _descriptor.MinorRev;

        internal int? MinRange => _descriptor.MinRange;

        internal bool NotLockable => _descriptor.NotLockable;

        internal bool RangeInclusive => _descriptor.RangeInclusive;

        internal int? SortOrder => _descriptor.SortOrder;

        /// <summary>
        /// SortDirection has no constructor argument either; like IsDiscoverable, it is read from
        /// the descriptor as it was built.
        /// </summary>
        internal string SortDirection => _descriptor.SortDirection;

        internal string State => _descriptor.State;

        /// <summary>
        /// DoFloatToTheLatestVersion below is derived from the virtual ItemBehavior, so an override
        /// of ItemBehavior changes its result too.
        /// </summary>
        internal int? StoredLength => _descriptor.StoredLength;

        /// <summary>
        /// An item property whose behavior is float or hard_float points at the latest version of
        /// the item it refers to; the match is ordinal, so "Float" does not count.
        /// </summary>
        internal bool DoFloatToTheLatestVersion =>
            string.Equals(ItemBehavior, "float", StringComparison.Ordinal)
            || string.Equals(ItemBehavior, "hard_float", StringComparison.Ordinal);
    }
}
