/*
 * Wraps an Allowed Permission relationship row of an ItemType. Its is_default flag and related_id
 * are read and written directly on the underlying IOM item. Nothing is cached, so each get
 * reflects the item as it is now.
 */
namespace Aras.Server.Core
{
    internal class AllowedPermission : RelationshipItemContext<ItemType>
    {
        public AllowedPermission()
            : base("Allowed Permission")
        {
        }

        /// <summary>
        /// Gets whether allowed permission is a default permission.
        /// </summary>
        public bool IsDefault
        {
            // The flag is stored as text on the item. The setter converts it with
            // MethodUtils.Bool2String so that String2Bool can read it back.
            get { return MethodUtils.String2Bool(Item.getProperty("is_default", string.Empty)); }
            set { Item.setProperty("is_default", MethodUtils.Bool2String(value)); }
        }

        /// <summary>
        /// Gets the related permission ID.
        /// </summary>
        public string RelatedId
        {
            get { return Item.getProperty("related_id", string.Empty); }
            set { Item.setProperty("related_id", value); }
        }

        public ItemType SourceType
        {
            get
            {
                return SourceID;
            }
        }
    }
}
