/*
 * Wraps a Client Event relationship row of an ItemType, pairing the client_event name with the
 * Method item held in related_id. The Method wrapper is built lazily from that property item and
 * cached until it is replaced.
 */
namespace Aras.Server.Core
{
    internal class ClientEvent : RelationshipItemContext<ItemType>
    {
        public string Event
        {
            get { return Item.getProperty("client_event", string.Empty); }
            set { Item.setProperty("client_event", value); }
        }

        public string RelatedId
        {
            get { return Item.getProperty("related_id", string.Empty); }
            set { Item.setProperty("related_id", value); }
        }

        private Method _method;
        public Method Method
        {
            get { return _method ?? (_method = GetMethod()); }
            set
            {
                // Clearing the cache first makes the next get rebuild the wrapper from the newly
                // set related_id item, instead of returning the old one.
                _method = null;
                Item.setPropertyItem("related_id", value.Item);
            }
        }

        private Method GetMethod()
        {
            IOM.Item item = Item.getPropertyItem("related_id");
            
            if(item == null)
            {
                return null;
            }
            
            return Context.New<Method>(item);
        }

        public ClientEvent()
            : base("Client Event")
        {
        }
    }
}
