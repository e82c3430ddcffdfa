/*
 * Wraps an Item Action relationship row of an ItemType, reading and writing its related_id
 * directly on the underlying IOM item.
 */
namespace Aras.Server.Core
{
    internal class ItemAction : RelationshipItemContext<ItemType>
    {
        public string RelatedId
        {
            get { return Item.getProperty("related_id", string.Empty); }
            set { Item.setProperty("related_id", value); }
        }

        public ItemAction()
            : base("Item Action")
        {
        }
    }
}
