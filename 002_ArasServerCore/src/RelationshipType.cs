/*
 * Wraps a RelationshipType row of an ItemType, exposing its name, label, description and
 * hide_in_all flag. It also exposes the ItemType referenced by relationship_id, which is wrapped
 * lazily and cached until the setter or RebindRecursive clears it.
 */
namespace Aras.Server.Core
{
    internal class RelationshipType : RelationshipItemContext<ItemType>
    {
        public RelationshipType()
            : base("RelationshipType")
        {
        }

        /// <summary>
        /// Gets the name of the relationship type.
        /// </summary>
        public string Name
        {
            get { return Item.getProperty("name", string.Empty); }
            set { Item.setProperty("name", value); }
        }

        /// <summary>
        /// Gets the label of the relationship type.
        /// </summary>
        public string Label
        {
            get { return Item.getProperty("label", string.Empty); }
            set { Item.setProperty("label", value); }
        }

        /// <summary>
        /// Gets the description of the relationship type.
        /// </summary>
        public string Description
        {
            get { return Item.getProperty("description", string.Empty); }
            set { Item.setProperty("description", value); }
        }

        public bool HideInAll
        {
            get { return MethodUtils.String2Bool(Item.getProperty("hide_in_all", string.Empty)); }
            set { Item.setProperty("hide_in_all", MethodUtils.Bool2String(value)); }
        }

        private ItemType _itemType;
        public ItemType ItemType
        {
            // A null result from GetItemType is not kept, so later reads look again for a
            // relationship_id item.
            get { return _itemType ?? (_itemType = GetItemType()); }
            set
            {
                _itemType = null;
                Item.setPropertyItem("relationship_id", value.Item);
            }
        }

        private ItemType GetItemType()
        {
            IOM.Item item = Item.getPropertyItem("relationship_id");
            
            if(item == null)
            {
                return null;
            }
            
            return Context.New<ItemType>(item);
        }

        public ItemType SourceType
        {
            get
            {
                return SourceID;
            }
        }
        
        public override void RebindRecursive(IOM.Item item)
        {
            base.RebindRecursive(item);
            // The cached ItemType came from the old item, so it is dropped after the base call
            // rebinds.
            _itemType = null;
        }

        public void ChangeEnglishLabel(string singular, string plural)
        {
            // Sets the English singular label on the relationship row, and the English singular
            // and plural labels on its relationship ItemType, so both show the same singular name.
            // The ItemType getter is read here, so relationship_id must hold an item.
            Item.setProperty("label", singular, "en");
            ItemType.Item.setProperty("label", singular, "en");
            ItemType.Item.setProperty("label_plural", plural, "en");
        }
    }
}
