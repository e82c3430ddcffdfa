namespace Aras.ConversionFramework.Models
{
    using Aras.IOM;
    using Aras.Server.Core;

    /// <summary>
    ///     Base of the conversion models: a wrapper over the IOM item that holds the data. The type
    ///     name given by a subclass is the item type of the wrapped items.
    /// </summary>
    public abstract class ItemContext
    {
        protected ItemContext(string typeName)
        {
            Type = typeName;
        }

        public Item Item { get; set; }

        public string ID
        {
            get { return Item.getID(); }
        }

        public string Type { get; private set; }

        /// <summary>
        ///     Turns an error result from the server into an ItemErrorException.
        /// </summary>
        public static void AssertItem(Item item)
        {
            if (item.isError())
            {
                throw new ItemErrorException(item);
            }
        }

        protected string GetProperty(string name)
        {
            return Item.getProperty(name, string.Empty);
        }
    }
}
