/*
 * Describes an extended property whose metadata all comes from a wrapped definition held in
 * XPropertyDefinitionInfo. Each PropertyInfo override forwards to that definition. When no
 * definition is set, strings and nullable numbers come back null, flags come back false and
 * DataType is its default. An instance built from a PropertyInfo copies its Id and stores it as
 * the definition. An instance built from a dataset row reads only XPROPDEF_ID and REL_ID, and
 * stays without metadata until PopulateByDefinition is called.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;

namespace Aras.Server.Core
{
    internal class AllowedXProperty : PropertyInfo
    {
        #region PropertyInfo overrides

        /// <summary>
        /// Every override in this region uses a null-conditional read or an explicit null test, so
        /// reading metadata before a definition is attached never throws.
        /// </summary>
        protected internal override string Label => XPropertyDefinitionInfo?.Label;

        protected internal override string DefaultValue => XPropertyDefinitionInfo?.DefaultValue;

        protected internal override bool IsRequired => XPropertyDefinitionInfo is not null && XPropertyDefinitionInfo.IsRequired;

        protected internal override bool Readonly => XPropertyDefinitionInfo is not null && XPropertyDefinitionInfo.Readonly;

        /// <summary>
        /// Falls back to default(InnovatorDataType) because an enum cannot be null.
        /// </summary>
        internal override InnovatorDataType DataType => XPropertyDefinitionInfo?.DataType ?? default;

        internal override int? Scale => XPropertyDefinitionInfo?.Scale;

        internal override string OrderBy => XPropertyDefinitionInfo?.OrderBy;

        internal override string MlPropName => XPropertyDefinitionInfo?.MlPropName;

        internal override string LangId => XPropertyDefinitionInfo?.LangId;

        internal override string LangCode => XPropertyDefinitionInfo?.LangCode;

        internal override string ItemBehavior => XPropertyDefinitionInfo?.ItemBehavior;

        internal override string SourceId => XPropertyDefinitionInfo?.SourceId;

        internal override string LockedById => XPropertyDefinitionInfo?.LockedById;

        internal override string ManagedById => XPropertyDefinitionInfo?.ManagedById;

        internal override string ClassPath => XPropertyDefinitionInfo?.ClassPath;

        internal override string ConfigId => XPropertyDefinitionInfo?.ConfigId;

        internal override string CreatedById => XPropertyDefinitionInfo?.CreatedById;

        internal override int? Prec => XPropertyDefinitionInfo?.Prec;

        internal override string CurrentState => XPropertyDefinitionInfo?.CurrentState;

        internal override string DataSource => XPropertyDefinitionInfo?.DataSource;

        internal override string ForeignProperty => XPropertyDefinitionInfo?.ForeignProperty;

        internal override string ModifiedById => XPropertyDefinitionInfo?.ModifiedById;

        internal override string Name => XPropertyDefinitionInfo?.Name;

        internal override string Xpath => XPropertyDefinitionInfo?.Xpath;

        internal override bool IsHidden2 => XPropertyDefinitionInfo is not null && XPropertyDefinitionInfo.IsHidden2;

        internal override bool IsKeyed => XPropertyDefinitionInfo is not null && XPropertyDefinitionInfo.IsKeyed;

        internal override bool IsSystem => XPropertyDefinitionInfo is not null && XPropertyDefinitionInfo.IsSystem;

        internal override bool NotUpdatable => XPropertyDefinitionInfo is not null && XPropertyDefinitionInfo.NotUpdatable;

        internal override bool LangIsDefault => XPropertyDefinitionInfo is not null && XPropertyDefinitionInfo.LangIsDefault;

        internal override string OwnedById => XPropertyDefinitionInfo?.OwnedById;

        internal override string Pattern => XPropertyDefinitionInfo?.Pattern;

        internal override bool IsIndexed => XPropertyDefinitionInfo is not null && XPropertyDefinitionInfo.IsIndexed;

        internal override bool IsTranslation => XPropertyDefinitionInfo is not null && XPropertyDefinitionInfo.IsTranslation;

        internal override string PermissionId => XPropertyDefinitionInfo?.PermissionId;

        internal override string RelatedId => XPropertyDefinitionInfo?.RelatedId;

        internal override string TeamId => XPropertyDefinitionInfo?.TeamId;

        internal override string HelpTooltip => XPropertyDefinitionInfo?.HelpTooltip;

        internal override string PrivatePermissionBehavior => XPropertyDefinitionInfo?.PrivatePermissionBehavior;

        internal override string StorageTable => XPropertyDefinitionInfo?.StorageTable;

        internal override bool TrackHistory => XPropertyDefinitionInfo is not null && XPropertyDefinitionInfo.TrackHistory;

        #endregion

        #region AllowedXProperty

        /// <summary>
        /// Filled from the REL_ID column by the dataset constructor; subclasses copy or override
        /// it.
        /// </summary>
        protected internal string RelationshipId { get; set; }

        /// <summary>
        /// The private setter means only PopulateByDefinition can replace the definition after
        /// construction.
        /// </summary>
        internal PropertyInfo XPropertyDefinitionInfo { get; private set; }

        internal bool IsInactive { get; set; }

        /// <summary>
        /// Every public constructor chains here, so each instance is marked extended and starts
        /// active.
        /// </summary>
        protected AllowedXProperty()
        {
            IsExtended = true;
            IsInactive = false;
        }

        /// <summary>
        /// Always true, whether or not a definition is attached.
        /// </summary>
        internal override bool IsDiscoverable => true;

        /// <summary>
        /// Reads Id from the definition before storing it, so a null argument fails at that read.
        /// </summary>
        internal AllowedXProperty(PropertyInfo xPropertyDefinitionInfo)
            : this()
        {
            Id = xPropertyDefinitionInfo.Id;
            PopulateByDefinition(xPropertyDefinitionInfo);
        }

        /// <summary>
        /// Only the two id columns are read, cast directly to string. All metadata overrides stay
        /// empty until PopulateByDefinition supplies a definition.
        /// </summary>
        internal AllowedXProperty(IInnovatorDataSet dataset)
            : this()
        {
            Id = (string)dataset["XPROPDEF_ID"];
            RelationshipId = (string)dataset["REL_ID"];
        }

        /// <summary>
        /// Only the definition is replaced; Id keeps whatever value the constructor set.
        /// </summary>
        internal void PopulateByDefinition(PropertyInfo xPropertyDefinitionInfo)
        {
            XPropertyDefinitionInfo = xPropertyDefinitionInfo;
        }
        #endregion
    }
}
