/*
 * Represents one cmf_PropertyBinding row under an element binding. It links a document element
 * property to a property of the reference item type and carries a read_only flag. Both linked
 * items are wrapped lazily from their property items and cached. The setters and RebindRecursive
 * clear those caches so that reads follow the current item.
 */
namespace Aras.Server.Core
{
    using System.Globalization;

    /// <summary>
    /// Element type of the Binding Rule for DataSource element type connected to element type
    /// to bind it to DOORS Next Generation.
    /// </summary>
    internal class DocumentElementPropertyBindingType : RelationshipItemContext<DocumentElementBindingType>
    {
        public DocumentElementPropertyBindingType()
            : base("cmf_PropertyBinding")
        {
        }
        
        public bool ReadOnly
        {
            get { return MethodUtils.String2Bool(Item.getProperty("read_only", string.Empty)); }
            set { Item.setProperty("read_only", MethodUtils.Bool2String(value)); }
        }

        private CMF.Property _referenceTypeProperty;
        public CMF.Property ReferenceTypeProperty
        {
            // Read from reference_type_property_id on first access. It stays null when the item
            // holds no such property item, and a null result is not kept, so later reads look
            // again.
            get { return _referenceTypeProperty ?? (_referenceTypeProperty = GetReferenceTypeProperty()); }
            set
            {
                _referenceTypeProperty = null;
                Item.setPropertyItem("reference_type_property_id", value.Item);
            }
        }

        private CMF.Property GetReferenceTypeProperty()
        {
            IOM.Item item = Item.getPropertyItem("reference_type_property_id");
            
            if(item == null)
            {
                return null;
            }
            
            return Context.New<CMF.Property>(item);
        }

        private DocumentElementPropertyType _property;
        public DocumentElementPropertyType Property
        {
            get { return _property ?? (_property = GetProperty()); }
            set
            {
                _property = null;
                Item.setPropertyItem("property", value.Item);
            }
        }

        private DocumentElementPropertyType GetProperty()
        {
            IOM.Item item = Item.getPropertyItem("property");

            if (item == null)
            {
                return null;
            }

            return Context.New<DocumentElementPropertyType>(item);
        }

        public DocumentElementBindingType ElementBinding
        {
            get
            {
                return SourceID;
            }
        }

        /// <summary>
        /// After the base call swaps the item, both caches are dropped because they were built from
        /// the old item's property items.
        /// </summary>
        public override void RebindRecursive(IOM.Item item)
        {
            base.RebindRecursive(item);
            _referenceTypeProperty = null;
            _property = null;
        }

        public override string ToString()
        {
            // Property may be null, which formats as an empty name.
            return string.Format(CultureInfo.InvariantCulture, "Property binding to \"{0}\".", Property?.Name);
        }
    }
}
