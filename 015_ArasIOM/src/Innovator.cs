using System;
using System.Security;
using System.Xml;

namespace Aras.IOM
{
    /// <summary>
    /// Makes items on a connection and sends requests (AML, methods, SQL) through it.
    /// </summary>
    public class Innovator
    {
        private const string EnvelopeStart = "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body>";
        private const string EnvelopeEnd = "</SOAP-ENV:Body></SOAP-ENV:Envelope>";

        private readonly IServerConnection _serverConnection;

        public Innovator(IServerConnection serverConnection)
        {
            _serverConnection = serverConnection ?? throw new ArgumentNullException(nameof(serverConnection));
        }

        public IServerConnection getConnection()
        {
            return _serverConnection;
        }

        public string getUserID()
        {
            return _serverConnection.getUserID();
        }

        public Item newItem()
        {
            return new Item(_serverConnection, null, null);
        }

        public Item newItem(string itemTypeName)
        {
            return new Item(_serverConnection, itemTypeName, null);
        }

        public Item newItem(string itemTypeName, string action)
        {
            return new Item(_serverConnection, itemTypeName, action);
        }

        /// <summary>
        /// An error item: a SOAP Fault with code 1 and the text as its faultstring.
        /// </summary>
        public Item newError(string explanation)
        {
            var fault = Item.CreateXmlDocument();
            fault.LoadXml(EnvelopeStart + "<SOAP-ENV:Fault><faultcode>1</faultcode><faultstring/><detail/></SOAP-ENV:Fault>" + EnvelopeEnd);
            fault.SelectSingleNode("//faultstring").InnerText = explanation ?? string.Empty;
            return Item.FromResponse(_serverConnection, fault);
        }

        /// <summary>
        /// A response whose Result holds the text.
        /// </summary>
        public Item newResult(string resultText)
        {
            var result = Item.CreateXmlDocument();
            result.LoadXml(EnvelopeStart + "<Result/>" + EnvelopeEnd);
            result.SelectSingleNode("//Result").InnerText = resultText ?? string.Empty;
            return Item.FromResponse(_serverConnection, result);
        }

        /// <summary>
        /// The first Item of a request document (its root, or the first one inside it).
        /// </summary>
        public Item getItemInDom(XmlDocument dom)
        {
            if (dom == null)
            {
                throw new ArgumentNullException(nameof(dom));
            }

            var itemNode = (string.Equals(dom.DocumentElement?.LocalName, "Item", StringComparison.Ordinal)
                ? dom.DocumentElement
                : dom.SelectSingleNode("//Item")) as XmlElement;
            return new Item(_serverConnection) { dom = dom, node = itemNode };
        }

        public Item applyAML(string AML)
        {
            return CallAction("ApplyAML", AML);
        }

        /// <summary>
        /// Runs the server method with the body as its item's content.
        /// </summary>
        public Item applyMethod(string methodName, string body)
        {
            return CallAction(
                "ApplyMethod",
                "<Item type=\"Method\" action=\"" + SecurityElement.Escape(methodName) + "\">" + body + "</Item>");
        }

        /// <summary>
        /// Null when the request fails or finds nothing.
        /// </summary>
        public Item getItemById(string itemTypeName, string id)
        {
            Item query = newItem(itemTypeName, "get");
            query.setID(id);
            return SingleOrNull(query.apply());
        }

        public Item getItemByKeyedName(string itemTypeName, string keyedName)
        {
            Item query = newItem(itemTypeName, "get");
            query.setProperty("keyed_name", keyedName);
            return SingleOrNull(query.apply());
        }

        /// <summary>
        /// Takes a licence of the feature from the licence manager and returns its key. The licence
        /// manager refuses (throws) when no licence is free; a connection outside the server has
        /// no licence manager.
        /// </summary>
        public string ConsumeLicense(string featureName)
        {
            if (_serverConnection is ServerConnectionBase connection)
            {
                return connection.ConsumeLicense(featureName);
            }

            throw new NotSupportedException();
        }

        public I18NSessionContext getI18NSessionContext()
        {
            return new I18NSessionContext(_serverConnection);
        }

        private static Item SingleOrNull(Item result)
        {
            return result.isError() || result.getItemCount() != 1 ? null : result;
        }

        private Item CallAction(string actionName, string request)
        {
            var inDom = Item.CreateXmlDocument();
            inDom.LoadXml(request);
            var outDom = Item.CreateXmlDocument();
            _serverConnection.CallAction(actionName, inDom, outDom);
            return Item.FromResponse(_serverConnection, outDom);
        }
    }
}
