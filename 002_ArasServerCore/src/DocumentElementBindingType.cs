/*
 * Represents the binding rule attached to a document element type. Enum settings and the
 * reference_required flag are stored as text on the cmf_ElementBinding item, while the reference
 * item type and the child cmf_PropertyBinding rows are exposed as wrappers. AddBinding,
 * UpdateBinding and RemoveBinding keep four fixed properties on the element's generated item type
 * in line with the rule. UpdateBinding looks those properties up with First, so AddBinding must
 * have run on that type beforehand. RebindRecursive moves the wrapper and its children to a new
 * item and drops the cached reference type.
 */
namespace Aras.Server.Core
{
    using CMF;
    using System;
    using System.Globalization;
    using System.Linq;
    using Innovator = IOM.Innovator;
    using Item = IOM.Item;

    /// <summary>
    /// Header element type of Binding Rule attached to element type to bind it to DOORS Next Generation
    /// </summary>
    internal class DocumentElementBindingType : RelationshipItemContext<DocumentElementType>
    {
        public TrackingMode TrackingMode
        {
            // Maps the stored text to a TrackingMode with MethodUtils.GetEnumByValue, passing an
            // empty string as the second argument. The setter writes the enum member name through
            // ToString.
            get { return MethodUtils.GetEnumByValue<TrackingMode>(Item.getProperty("tracking_mode", string.Empty), string.Empty); }
            set { Item.setProperty("tracking_mode", value.ToString()); }
        }

        public SynchronizationDirection SynchonizationDirection
        {
            get { return MethodUtils.GetEnumByValue<SynchronizationDirection>(Item.getProperty("synchronization_direction", string.Empty), string.Empty); }
            set { Item.setProperty("synchronization_direction", value.ToString()); }
        }

        public NewRowMode NewRowMode
        {
            get { return MethodUtils.GetEnumByValue<NewRowMode>(Item.getProperty("new_row_mode", string.Empty), string.Empty); }
            set { Item.setProperty("new_row_mode", value.ToString()); }
        }

        /// <summary>
        /// Gets wether an item is required to link element to.
        /// </summary>
        /// <remarks>
        /// If this property set to "true", the binding properties of the element's type will be required too.
        /// </remarks>
        public bool ReferenceRequired
        {
            get { return MethodUtils.String2Bool(Item.getProperty("reference_required", string.Empty)); }
            set { Item.setProperty("reference_required", MethodUtils.Bool2String(value)); }
        }

        public ItemDeleteBehavior ItemDeleteBehavior
        {
            get { return MethodUtils.GetEnumByValue<ItemDeleteBehavior>(Item.getProperty("item_delete_behavior", string.Empty), string.Empty); }
            set { Item.setProperty("item_delete_behavior", value.ToString()); }
        }
        
        private ItemType _referenceType;
        public ItemType ReferenceType
        {
            // Built lazily from the reference_type property item and cached. The setter and
            // RebindRecursive clear the cache so the next read reflects the current item.
            get { return _referenceType ?? (_referenceType = GetReferenceType()); }
            set
            {
                _referenceType = null;
                Item.setPropertyItem("reference_type", value.Item);
            }
        }

        private ItemType GetReferenceType()
        {
            IOM.Item item = Item.getPropertyItem("reference_type");
            
            if(item == null)
            {
                return null;
            }
            
            return Context.New<ItemType>(item);
        }

        /// <summary>
        /// Gets a reference to source Document Element Type.
        /// </summary>
        public DocumentElementType Element
        {
            get
            {
                return SourceID;
            }
        }

        /// <summary>
        /// The child property-binding rows of this rule. The collection is created once in the
        /// constructor with this instance as owner and is rebound together with it in
        /// RebindRecursive.
        /// </summary>
        public RelationshipItemCollection<DocumentElementPropertyBindingType, DocumentElementBindingType> Properties { get; }

        public DocumentElementBindingType()
            : base("cmf_ElementBinding")
        {
            Properties = new RelationshipItemCollection<DocumentElementPropertyBindingType, DocumentElementBindingType>(this, "cmf_PropertyBinding");
        }
        
        public override void RebindRecursive(Item item)
        {
            // The base call replaces the wrapped item. The child collection is then rebound to the
            // same item, and the cached reference type is dropped because it was read from the old
            // item.
            base.RebindRecursive(item);

            Properties.RebindRecursive(item);

            _referenceType = null;
        }
        
        /// <summary>
        /// Adds self properties to the Element's Type.
        /// </summary>
        public void AddBinding()
        {
            // Each property is created with action "add" and appended to the generated type's
            // Properties; nothing is applied to the server here. All four take IsRequired from
            // ReferenceRequired, so a rule with reference_required set to true makes every one of
            // them mandatory. Two are 32-character strings, and two are list-typed with fixed data
            // source IDs.
            var elementType = Element.GeneratedType;
            elementType.Properties.Add(Context.New<Property>("add", a=>
            {
                a.Name = "bound_item_id";
                a.Label = "Bound Item ID";
                a.DataType = "string";
                a.StoredLength = 32;
                a.IsRequired = ReferenceRequired;
            }));
            elementType.Properties.Add(Context.New<Property>("add", a=>
            {
                a.Name = "bound_item_config_id";
                a.Label = "Bound Item Configuration ID";
                a.DataType = "string";
                a.StoredLength = 32;
                a.IsRequired = ReferenceRequired;
            }));
            elementType.Properties.Add(Context.New<Property>("add", a =>
            {
                a.Name = "tracking_mode";
                a.Label = "Tracking Mode";
                a.DataType = "list";
                a.DataSource = "6198581CB5374300A5EA2BF2F628C546";
                a.IsRequired = ReferenceRequired;
            }));
            elementType.Properties.Add(Context.New<Property>("add", a =>
            {
                a.Name = "resolution_mode";
                a.Label = "Resolution Mode";
                a.DataType = "list";
                a.DataSource = "7F4942C965574C6D9D939FDA1C170F06";
                a.IsRequired = ReferenceRequired;
            }));
        }
        
        /// <summary>
        /// Updates self properties of the Element's Type.
        /// </summary>
        public void UpdateBinding()
        {
            // First throws InvalidOperationException if any of the four properties is missing from
            // the generated type. This method therefore only works after AddBinding has added
            // them.
            Property boundItemIdProperty = Element.GeneratedType.Properties.First(p => p.Name == "bound_item_id");
            Property boundItemConfigIdProperty = Element.GeneratedType.Properties.First(p => p.Name == "bound_item_config_id");
            Property trackingModeProperty = Element.GeneratedType.Properties.First(p => p.Name == "tracking_mode");
            Property resolutionModeProperty = Element.GeneratedType.Properties.First(p => p.Name == "resolution_mode");

            // Only the first property's flag is compared, on the basis that all four were set
            // together. When it differs, all four get the new value and are marked for edit. For
            // example, if ReferenceRequired becomes true while bound_item_id is not required,
            // every IsRequired is set to true. If the flag already matches, nothing is touched.
            if (boundItemIdProperty.IsRequired != ReferenceRequired)
            {
                boundItemIdProperty.IsRequired = boundItemConfigIdProperty.IsRequired =
                    trackingModeProperty.IsRequired = resolutionModeProperty.IsRequired = ReferenceRequired;
                
                boundItemIdProperty.Item.setAction("edit");
                boundItemConfigIdProperty.Item.setAction("edit");
                trackingModeProperty.Item.setAction("edit");
                resolutionModeProperty.Item.setAction("edit");
            }
        }

        /// <summary>
        /// Remove self properties from the Element's Type.
        /// </summary>
        public static void RemoveBinding(ItemType generatedType)
        {
            // Deletes the four binding properties by name, then marks the generated type for edit
            // so the removals go out with it. Being static, it needs only the generated type, not
            // a binding instance.
            generatedType.Properties.Delete(p => p.Name == "bound_item_id");
            generatedType.Properties.Delete(p => p.Name == "bound_item_config_id");
            generatedType.Properties.Delete(p => p.Name == "tracking_mode");
            generatedType.Properties.Delete(p => p.Name == "resolution_mode");
            
            generatedType.Item.setAction("edit");
        }

        public override string ToString()
        {
            // ReferenceType may be null, in which case string.Format writes an empty name, giving
            // Element binding to "".
            return string.Format(CultureInfo.InvariantCulture, "Element binding to \"{0}\".", ReferenceType?.Name);
        }
    }
}
