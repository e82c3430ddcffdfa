/*
 * Binds a document element to one property of the item referenced by its nearest enclosing
 * non-emphasis external element. The descriptor comes from the property attribute and is parsed
 * into ItemPropertyData; the access mode comes from the mode attribute. Both are parsed whenever
 * the attribute is set and again after parsing. SourceElement walks up the parents once and caches
 * the result until Parent changes. Value, attribute and info lookups go through one
 * ItemDataAdapter, which is repointed at the source's ReferencedItem on every access, and they
 * branch on whether the descriptor's source is "item" or "itemtype".
 */
using System;
using System.Xml;

namespace Aras.TDF.Base
{
    public class ItemPropertyDocumentElement : DocumentSchemaElement
    {
        #region Constants

        private const string PropertyAttributeName = "property";
        private const string ModeAttributeName = "mode";

        #endregion

        #region Fields

        private ItemPropertyData _propertyData;
        /// <summary>
        /// A single adapter is reused. SourceItemData rebinds its Item on each read, so the adapter
        /// follows the current source element.
        /// </summary>
        private ItemDataAdapter _itemDataAdapter = new ItemDataAdapter();
        private ExternalDocumentElement _sourceElement;

        #endregion

        #region Properties

        internal ItemDataAdapter SourceItemData
        {
            get
            {
                // With no source element, the adapter's Item is set to null. The property itself
                // never returns null.
                _itemDataAdapter.Item = SourceElement?.ReferencedItem;
                return _itemDataAdapter;
            }
        }

        #endregion

        #region Constructors

        public ItemPropertyDocumentElement(SchemaElementFactoryBase factory, XmlNode nodeOrigin) 
            : this(factory, nodeOrigin, String.Empty)
        {}

        public ItemPropertyDocumentElement(SchemaElementFactoryBase factory, XmlNode nodeOrigin, string propertyDescriptor)
            : base(factory, nodeOrigin)
        {
            // Routed through the overridden SetAttribute, so a non-empty descriptor is parsed into
            // _propertyData at construction.
            Initialize(propertyDescriptor);
        }

        #endregion

        #region Overrided Members

        public override DocumentSchemaElement Parent
        {
            set
            {
                base.Parent = value;
                // Drops the cached source so the next SourceElement read searches from the new
                // parent chain.
                _sourceElement = null;
            }
        }

        protected override void AfterParse()
        {
            base.AfterParse();
            // Both are re-read from attributes after the base parse, so values in the parsed XML
            // take effect.
            ParsePropertyAttribute();
            ParseModeAttribute();
        }

        #endregion

        #region Methods
        protected void ParsePropertyAttribute(string attributeValue)
        {
            _propertyData = new ItemPropertyData(attributeValue);
        }

        protected void ParsePropertyAttribute()
        {
            ParsePropertyAttribute(GetAttribute(PropertyAttributeName));
        }

        protected virtual void ParseModeAttribute(string attributeValue = null)
        {
            // SetAttribute passes the incoming value, which is used before the base class stores
            // it. A null or empty argument falls back to the stored mode attribute.
            attributeValue = !String.IsNullOrEmpty(attributeValue)
                                 ? attributeValue
                                 : GetAttribute(ModeAttributeName);

            // Any value other than "write", compared case-insensitively, becomes "read"; this
            // includes a missing attribute.
            PropertyMode = String.Equals(attributeValue, "write", StringComparison.OrdinalIgnoreCase) ? "write" : "read";
        }

        protected void Initialize(string propertyDescriptor)
        {
            if (!String.IsNullOrEmpty(propertyDescriptor))
            {
                SetAttribute(PropertyAttributeName, propertyDescriptor);
            }
        }

        private void LocateSourceElement()
        {
            for (var parent = Parent; parent != null; parent = parent.Parent)
            {
                var externalElement = parent as ExternalDocumentElement;
                // BaseEmph ancestors are skipped even though they are external elements, so a link
                // text run between this element and the item element is not taken as the source.
                // If nothing matches, _sourceElement stays null and the search repeats on the next
                // access.
                if (externalElement != null && !(parent is BaseEmph))
                {
                    _sourceElement = externalElement;
                    return;
                }
            }
        }

        #endregion

        #region Properties

        public string PropertyName
        {
            get { return _propertyData?.propertyName ?? String.Empty; }
        }

        public string SourceType
        {
            get { return _propertyData?.propertySource ?? ""; }
        }

        public ExternalDocumentElement SourceElement
        {
            get
            {
                if (_sourceElement == null)
                {
                    LocateSourceElement();
                }

                return _sourceElement;
            }
        }

        [Obsolete("SourceItem property is obsolete. Please, use SourceElement instead.")]
        public ItemDocumentElement SourceItem
        {
            get { return SourceElement as ItemDocumentElement; }
        }

        /// <summary>
        /// PropertyMode is null until the mode is parsed, which gives false here.
        /// </summary>
        public bool IsEditable => PropertyMode == "write";
        public string PropertyMode { get; private set; }

        #endregion

        public override void SetAttribute(string attributeName, string attributeValue)
        {
            switch (attributeName)
            {
                // The property and mode values are parsed before base.SetAttribute stores them.
                // All other attributes pass straight through.
                case PropertyAttributeName:
                    ParsePropertyAttribute(attributeValue);
                    break;
                case ModeAttributeName:
                    ParseModeAttribute(attributeValue);
                    break;
            }
            base.SetAttribute(attributeName, attributeValue);
        }

        public string GetPropertyValue()
        {
            switch (SourceType)
            {
                case "item":
                    // For an "item" source, reads the property from the referenced item, with ""
                    // as the default.
                    return SourceItemData?.GetProperty(PropertyName, "");
                case "itemtype":
                    string currentProperty = PropertyName;
                    // For an "itemtype" source, the property is read from the item type descriptor
                    // the adapter returns, not from the item itself.
                    var itemTypeDescriptor = SourceItemData.GetItemTypeDescriptor("");
                    return itemTypeDescriptor?.getProperty(currentProperty);
            }
            // Any other source, including an empty one from an unparsed descriptor, yields an
            // empty string.
            return String.Empty;
        }

        public string GetPropertyAttributeValue(string attributeName)
        {
            switch (SourceType)
            {
                case "item":
                    return SourceItemData?.GetPropertyAttribute(PropertyName, attributeName, "");
                case "itemtype":
                    string currentProperty = PropertyName;
                    var itemTypeDescriptor = SourceItemData.GetItemTypeDescriptor("");
                    return itemTypeDescriptor?.getPropertyAttribute(currentProperty, attributeName);
            }
            return String.Empty;
        }

        public string GetPropertyInfo(string infoPropertyName)
        {
            if (!String.IsNullOrEmpty(PropertyName))
            {
                // For an "item" source, the owner type is the referenced item's type. For any
                // other source it is the literal "ItemType". An empty owner type, as when no item
                // is held, returns an empty string.
                string propertyOwnerType = SourceType == "item" ? SourceItemData.ItemType : "ItemType";
                if (!String.IsNullOrEmpty(propertyOwnerType))
                {
                    return SourceItemData.GetPropertyInfo(propertyOwnerType, PropertyName, infoPropertyName);
                }
            }
            return String.Empty;
        }
    }
}
