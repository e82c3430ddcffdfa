namespace Aras.Server.Core
{
    /// <summary>
    /// Wrapper for a server Method item, used here to bind client events to methods by name.
    /// </summary>
    internal class Method : ItemContext
    {
        public Method()
            : base("Method")
        {
        }

        /// <summary>
        /// Gets the name of the method.
        /// </summary>
        public string Name
        {
            get { return Item.getProperty("name", string.Empty); }
            set { Item.setProperty("name", value); }
        }
    }
}
