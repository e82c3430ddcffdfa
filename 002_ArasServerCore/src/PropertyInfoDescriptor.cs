/*
 * Holds the values of a single property definition in an immutable value type, with each field
 * exposed through an internal property that has an init accessor. Values arrive either through the
 * constructor's named optional arguments or through an object initializer, and both write the same
 * readonly backing fields. The constructor sorts its arguments by the isExtended flag: a common
 * set is always stored, a larger set only for non-extended properties, and two values only for
 * extended ones. An object initializer skips that sorting, because each init accessor writes its
 * field directly after any constructor has run.
 */
namespace Aras.Server.Core
{
    /// <summary>
    ///Internal class for PropertyInfoConverter. Stores all business properties of Property's fields.
    ///To set the property of this class use an empty constructor with object initializer.
    ///Note: if using empty constructor you shouldn't use parameters in the constructor.
    /// </summary>
    internal readonly struct PropertyInfoDescriptor
    {
        /// <summary>
        /// The backing fields are readonly, so only the constructor and the init accessors below
        /// can write them, and only while the value is being created. Because this is a struct,
        /// assigning it or passing it by value copies every field.
        /// </summary>
        private readonly int? _sortOrder;
        private readonly string _orderBy;
        /// <summary>
        /// This initializer (= default) and the explicit false and null initializers further down
        /// all equal their type's zero value. They change nothing compared with the fields that
        /// have no initializer.
        /// </summary>
        private readonly int? _keyedNameOrder = default;
        private readonly int? _storedLength;
        private readonly string _itemBehavior;
        private readonly string _sourceId;
        private readonly string _label;
        private readonly string _lockedById;
        private readonly string _managedById;
        private readonly string _classPath;
        private readonly string _configId;
        private readonly string _createdById;
        private readonly int? _prec;
        private readonly string _currentState;
        private readonly string _dataSource;
        /// <summary>
        /// This field has no initializer. A descriptor produced as default(PropertyInfoDescriptor)
        /// therefore holds the enum's zero value, while the constructor's own parameter default is
        /// InnovatorDataType.undefined.
        /// </summary>
        private readonly InnovatorDataType _dataType;
        private readonly bool _isFederated = false;
        private readonly string _defaultValue;
        private readonly string _foreignProperty;
        private readonly string _id;
        private readonly string _modifiedById;
        private readonly string _name;
        private readonly string _xpath;
        private readonly string _ownedById;
        private readonly string _pattern;
        private readonly bool _isDiscoverable = false;
        private readonly string _permissionId;
        private readonly int? _scale;
        private readonly string _columnAlignment;
        private readonly int? _columnWidth;
        private readonly bool _readOnly;
        private readonly string _helpTooltip;
        private readonly string _sortDirection;
        private readonly string _relatedId;
        private readonly string _teamId;
        private readonly bool _isHidden = false;
        private readonly bool _isHidden2 = false;
        private readonly bool _isKeyed = false;
        private readonly bool _isRequired = false;
        private readonly bool _isIndexed = false;
        private readonly bool _trackHistory;
        /// <summary>
        /// This flag decides which argument groups the constructor keeps; the branch inside the
        /// constructor shows the split.
        /// </summary>
        private readonly bool _isExtended;
        /// <summary>
        /// This field and the one after it are the only values the constructor stores exclusively
        /// when isExtended is true. For a non-extended property built through the constructor, both
        /// stay null.
        /// </summary>
        private readonly string _privatePermissionBehavior = null;
        private readonly string _storageTable = null;
        /// <summary>
        /// These nullable numbers stay without a value unless supplied, so a reader can tell "not
        /// given" apart from zero.
        /// </summary>
        private readonly int? _categoryBy = null;
        private readonly int? _generation;
        private readonly int? _maxRange = null;
        private readonly int? _minRange = null;
        private readonly string _keyedName = null;
        private readonly string _state = null;
        private readonly string _minorRev = null;
        private readonly string _majorRev = null;
        private readonly string _behavior = null;
        private readonly string _css = null;
        private readonly string _defaultSearch = null;
        private readonly string _helpText = null;
        private readonly bool _isCurrent = false;
        private readonly bool _isMultiValued = false;
        private readonly bool _isReleased = false;
        private readonly bool _notLockable = false;
        private readonly bool _rangeInclusive = false;

        /// <summary>
        /// Every parameter is optional, so callers name just the values they have, for example new
        /// PropertyInfoDescriptor(name: n, dataType: t, isExtended: false). The parameters are
        /// listed alphabetically rather than in field order, so named arguments keep a call
        /// independent of that order. Any argument left out falls back to null, false or no value,
        /// and dataType falls back to InnovatorDataType.undefined.
        /// </summary>
        internal PropertyInfoDescriptor(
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
            InnovatorDataType dataType = InnovatorDataType.undefined,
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
            bool isDiscoverable = false,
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
            string xPath = null,
            string sortDirection = null)
        {
            // These assignments run for every property, extended or not. Writing through the init
            // accessors is allowed inside a constructor.
            IsExtended = isExtended;
            ConfigId = configId;
            CreatedById = createdById;
            Css = css;
            CurrentState = currentState;
            DataSource = dataSource;
            DataType = dataType;
            Id = id;
            KeyedName = keyedName;
            LockedById = lockedById;
            MajorRev = majorRev;
            ManagedById = managedById;
            MinorRev = minorRev;
            ModifiedById = modifiedById;
            Name = name;
            OwnedById = ownedById;
            PermissionId = permissionId;
            Prec = prec;
            State = state;
            TeamId = teamId;
            // The parameter is spelled xPath, while the property it fills is Xpath.
            Xpath = xPath;
            IsIndexed = isIndexed;
            IsRequired = isRequired;
            IsCurrent = isCurrent;
            IsReleased = isReleased;
            ReadOnly = readOnly;
            TrackHistory = trackHistory;
            ColumnAlignment = columnAlignment;
            DefaultValue = defaultValue;
            Label = label;
            Pattern = pattern;
            IsDiscoverable = isDiscoverable;
            Generation = generation;
            Scale = scale;
            StoredLength = storedLength;
            ColumnWidth = columnWidth;

            // For a non-extended property the block below is stored and the two extended-only
            // arguments are ignored; for an extended property the reverse happens. Ignored
            // arguments are dropped without error. For example, isExtended: true with isHidden:
            // true yields IsHidden == false, and storageTable passed with isExtended: false leaves
            // StorageTable null.
            if (!isExtended)
            {
                Behavior = behavior;
                ItemBehavior = itemBehavior;
                ForeignProperty = foreignProperty;
                HelpText = helpText;
                ClassPath = classPath;
                DefaultSearch = defaultSearch;
                OrderBy = orderBy;
                RelatedId = relatedId;
                SourceId = sourceId;
                HelpTooltip = helpTooltip;
                SortDirection = sortDirection;
                IsFederated = isFederated;
                IsHidden = isHidden;
                IsHidden2 = isHidden2;
                IsKeyed = isKeyed;
                IsMultiValued = isMultiValued;
                NotLockable = notLockable;
                RangeInclusive = rangeInclusive;
                // The range and ordering numbers are copied as given; no check relates MinRange to
                // MaxRange or bounds SortOrder.
                CategoryBy = categoryBy;
                KeyedNameOrder = keyedNameOrder;
                MaxRange = maxRange;
                MinRange = minRange;
                SortOrder = sortOrder;
            }
            else
            {
                // Only reached when isExtended is true. All fields of the non-extended block then
                // keep their zero values.
                PrivatePermissionBehavior = privatePermissionBehavior;
                StorageTable = storageTable;
            }
        }

        /// <summary>
        /// Each getter returns its backing field as stored. Each init accessor lets an object
        /// initializer such as new PropertyInfoDescriptor { Name = n, IsExtended = true } set any
        /// value. Unlike the constructor, that path applies no isExtended filtering, so a value set
        /// this way is kept whatever IsExtended says.
        /// </summary>
        internal int? SortOrder { get => _sortOrder; init => _sortOrder = value; }
        internal string OrderBy { get => _orderBy; init => _orderBy = value; }
        internal int? KeyedNameOrder { get => _keyedNameOrder; init => _keyedNameOrder = value; }
        internal int? StoredLength { get => _storedLength; init => _storedLength = value; }
        internal string ItemBehavior { get => _itemBehavior; init => _itemBehavior = value; }
        internal string SourceId { get => _sourceId; init => _sourceId = value; }
        internal string Label { get => _label; init => _label = value; }
        internal string LockedById { get => _lockedById; init => _lockedById = value; }
        internal string ManagedById { get => _managedById; init => _managedById = value; }
        internal string ClassPath { get => _classPath; init => _classPath = value; }
        internal string ConfigId { get => _configId; init => _configId = value; }
        internal string CreatedById { get => _createdById; init => _createdById = value; }
        internal int? Prec { get => _prec; init => _prec = value; }
        internal string CurrentState { get => _currentState; init => _currentState = value; }
        internal string DataSource { get => _dataSource; init => _dataSource = value; }
        /// <summary>
        /// When set through an initializer instead of the constructor, this holds the enum's zero
        /// value unless DataType is given explicitly.
        /// </summary>
        internal InnovatorDataType DataType { get => _dataType; init => _dataType = value; }
        internal bool IsFederated { get => _isFederated; init => _isFederated = value; }
        internal string DefaultValue { get => _defaultValue; init => _defaultValue = value; }
        internal string ForeignProperty { get => _foreignProperty; init => _foreignProperty = value; }
        internal string Id { get => _id; init => _id = value; }
        internal string ModifiedById { get => _modifiedById; init => _modifiedById = value; }
        internal string Name { get => _name; init => _name = value; }
        internal string Xpath { get => _xpath; init => _xpath = value; }
        internal string OwnedById { get => _ownedById; init => _ownedById = value; }
        internal string Pattern { get => _pattern; init => _pattern = value; }
        internal bool IsDiscoverable { get => _isDiscoverable; init => _isDiscoverable = value; }
        internal string PermissionId { get => _permissionId; init => _permissionId = value; }
        internal int? Scale { get => _scale; init => _scale = value; }
        internal string ColumnAlignment { get => _columnAlignment; init => _columnAlignment = value; }
        internal int? ColumnWidth { get => _columnWidth; init => _columnWidth = value; }
        internal bool ReadOnly { get => _readOnly; init => _readOnly = value; }
        internal string HelpTooltip { get => _helpTooltip; init => _helpTooltip = value; }
        internal string SortDirection { get => _sortDirection; init => _sortDirection = value; }
        internal string RelatedId { get => _relatedId; init => _relatedId = value; }
        internal string TeamId { get => _teamId; init => _teamId = value; }
        internal bool IsHidden { get => _isHidden; init => _isHidden = value; }
        internal bool IsHidden2 { get => _isHidden2; init => _isHidden2 = value; }
        internal bool IsKeyed { get => _isKeyed; init => _isKeyed = value; }
        internal bool IsRequired { get => _isRequired; init => _isRequired = value; }
        internal bool IsIndexed { get => _isIndexed; init => _isIndexed = value; }
        internal bool TrackHistory { get => _trackHistory; init => _trackHistory = value; }
        /// <summary>
        /// Setting IsExtended in an initializer only records the flag; it neither clears nor
        /// restores values that the constructor would have kept or dropped.
        /// </summary>
        internal bool IsExtended { get => _isExtended; init => _isExtended = value; }
        /// <summary>
        /// Readers should not assume these two are null for non-extended properties when a
        /// descriptor came from an object initializer, because only the constructor enforces that.
        /// </summary>
        internal string PrivatePermissionBehavior { get => _privatePermissionBehavior; init => _privatePermissionBehavior = value; }
        internal string StorageTable { get => _storageTable; init => _storageTable = value; }
        internal int? CategoryBy { get => _categoryBy; init => _categoryBy = value; }
        internal int? Generation { get => _generation; init => _generation = value; }
        internal int? MaxRange { get => _maxRange; init => _maxRange = value; }
        internal int? MinRange { get => _minRange; init => _minRange = value; }
        internal string KeyedName { get => _keyedName; init => _keyedName = value; }
        internal string State { get => _state; init => _state = value; }
        internal string MinorRev { get => _minorRev; init => _minorRev = value; }
        internal string MajorRev { get => _majorRev; init => _majorRev = value; }
        internal string Behavior { get => _behavior; init => _behavior = value; }
        internal string Css { get => _css; init => _css = value; }
        internal string DefaultSearch { get => _defaultSearch; init => _defaultSearch = value; }
        internal string HelpText { get => _helpText; init => _helpText = value; }
        internal bool IsCurrent { get => _isCurrent; init => _isCurrent = value; }
        internal bool IsMultiValued { get => _isMultiValued; init => _isMultiValued = value; }
        internal bool IsReleased { get => _isReleased; init => _isReleased = value; }
        internal bool NotLockable { get => _notLockable; init => _notLockable = value; }
        /// <summary>
        /// Once a descriptor has been created, none of these values can change; a different value
        /// means building a new descriptor.
        /// </summary>
        internal bool RangeInclusive { get => _rangeInclusive; init => _rangeInclusive = value; }
    }
}
