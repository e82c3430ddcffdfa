using System.Xml;

namespace Aras.Server.Core.ItemAnalysis
{
    /// <summary>
    /// An item of a request as the analyzers see it: its XML and the database shape of its item
    /// type.
    /// </summary>
    internal sealed class ItemModel
    {
        public ItemModel(XmlElement item, ItemDatabaseModel databaseModel)
        {
            Item = item;
            DatabaseModel = databaseModel;
        }

        public XmlElement Item { get; }

        public ItemDatabaseModel DatabaseModel { get; }
    }
}
