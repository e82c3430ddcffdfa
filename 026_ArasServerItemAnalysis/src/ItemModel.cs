using System.Xml;

namespace Aras.Server.ItemAnalysis
{
    /// <summary>
    /// The request item together with the database shape of its item type.
    /// </summary>
    internal class ItemModel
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
