/*
 * Wraps a Can Add relationship row of an ItemType. The can_add flag and related_id are read and
 * written directly on the underlying IOM item, with no local caching.
 */
namespace Aras.Server.Core
{
    internal class CanAdd : RelationshipItemContext<ItemType>
    {
        public CanAdd()
            : base("Can Add")
        {
        }

        /// <summary>
        /// Gets whether adding is enabled.
        /// </summary>
        public bool Enable
        {
            get { return MethodUtils.String2Bool(Item.getProperty("can_add", string.Empty)); }
            set { Item.setProperty("can_add", MethodUtils.Bool2String(value)); }
        }

        /// <summary>
        /// Gets the related item ID.
        /// </summary>
        public string RelatedId
        {
            get { return Item.getProperty("related_id", string.Empty); }
            set { Item.setProperty("related_id", value); }
        }

        /// <summary>
        /// Returns the inherited SourceID, typed as the owning ItemType, under a clearer name.
        /// </summary>
        public ItemType SourceType
        {
            get
            {
                return SourceID;
            }
        }
    }
}
