/*
 * Checks how Item builds requests and reads server results through a fake connection. The
 * connection either echoes the request item under Result with a fixed id, or returns a canned
 * body. It also records the action and request, so tests can check what apply sent, how faults
 * turn into errors or empty results, and how item collections are read and changed.
 */
using System.Xml;
using Aras.IOM;
using Xunit;

namespace Aras.Tests.IOM;

public class ItemTests
{
    /// <summary>
    /// {0} is filled with the result or fault body.
    /// </summary>
    private const string Envelope = "<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body>{0}</SOAP-ENV:Body></SOAP-ENV:Envelope>";

    /// <summary>
    /// Answers like the server: the request's Item comes back under Result with an id, or the
    /// given response is returned as it stands.
    /// </summary>
    private sealed class ServerLikeConnection : IServerConnection
    {
        /// <summary>
        /// When this is null, the connection echoes the request; otherwise it returns this body.
        /// </summary>
        private readonly string _response;
        public string Action;
        public XmlDocument Request;

        public ServerLikeConnection(string response = null) => _response = response;

        public void CallAction(string actionName, XmlDocument inDom, XmlDocument outDom)
        {
            Action = actionName;
            Request = inDom;
            if (_response != null)
            {
                outDom.LoadXml(string.Format(Envelope, _response));
                return;
            }

            // The request root is cloned and given a fixed 32-character id, so the result looks
            // like a saved item.
            var item = (XmlElement)inDom.DocumentElement.CloneNode(true);
            item.SetAttribute("id", "0123456789ABCDEF0123456789ABCDEF");
            outDom.LoadXml(string.Format(Envelope, "<Result>" + item.OuterXml + "</Result>"));
        }

        public string getUserID() => "USER1";
        public string GetValidateUserXmlResult() => string.Empty;
        public string getFileUrl(string fileId, UrlType type) => throw new NotSupportedException();
    }

    [Fact]
    public void ApplySendsTheItemWithItsRelationshipsAndReadsTheResult()
    {
        var connection = new ServerLikeConnection();
        var innovator = new Innovator(connection);
        Item part = innovator.newItem("Part", "add");
        part.setProperty("item_number", "P-1");
        Item bom = innovator.newItem("Part BOM", "add");
        part.addRelationship(bom);
        // The quantity is set after the relationship is added, yet it appears in the request, so
        // the relationship is held as a live node and not copied when it is added.
        bom.setProperty("quantity", "2");

        Item result = part.apply();

        Assert.Equal("ApplyItem", connection.Action);
        XmlElement sent = connection.Request.DocumentElement;
        Assert.Equal("add", sent.GetAttribute("action"));
        Assert.Equal("2", sent.SelectSingleNode("Relationships/Item[@type='Part BOM']/quantity").InnerText);
        Assert.False(result.isError());
        Assert.Equal(1, result.getItemCount());
        Assert.Equal("0123456789ABCDEF0123456789ABCDEF", result.getID());
        Assert.Equal("P-1", result.getProperty("item_number"));
        Assert.Equal(1, result.getRelationships("Part BOM").getItemCount());
        // A relationship type that the item does not have gives an empty collection, not an error.
        Assert.Equal(0, result.getRelationships("Part Document").getItemCount());
    }

    [Fact]
    public void FaultResultIsAnErrorAndNoItemsFoundIsEmpty()
    {
        // The fault as the core writes it: faultstring in CDATA, the detail in the af namespace.
        const string fault = "<SOAP-ENV:Fault xmlns:af='http://www.innovator.example/InnovatorFault'><faultcode>SOAP-ENV:Server</faultcode>"
            + "<faultstring><![CDATA[Access denied]]></faultstring><detail><af:legacy_detail><![CDATA[Access denied]]></af:legacy_detail></detail></SOAP-ENV:Fault>";
        Item error = new Innovator(new ServerLikeConnection(fault)).newItem("Part", "get").apply();

        Assert.True(error.isError());
        Assert.False(error.isEmpty());
        Assert.Equal("Access denied", error.getErrorString());
        Assert.Equal("SOAP-ENV:Server", error.getErrorCode());
        // An error result reports an item count of -1.
        Assert.Equal(-1, error.getItemCount());

        // The same fault with faultcode 0 is read as "no items found": an empty result with a
        // count of 0.
        Item empty = new Innovator(new ServerLikeConnection(fault.Replace("SOAP-ENV:Server", "0"))).newItem("Part", "get").apply();
        Assert.True(empty.isEmpty());
        Assert.Equal(0, empty.getItemCount());
        // getItemById returns null when the server answers with a fault.
        Assert.Null(new Innovator(new ServerLikeConnection(fault)).getItemById("Part", "1"));
    }

    [Fact]
    public void CollectionResultIsReadByIndexAndXPathAndGrowsByAppend()
    {
        var connection = new ServerLikeConnection("<Result><Item type='Part' id='A'><name>a</name></Item><Item type='Part' id='B'><name>b</name></Item></Result>");
        var innovator = new Innovator(connection);
        Item parts = innovator.newItem("Part", "get").apply();

        Assert.Equal(2, parts.getItemCount());
        Assert.Equal("B", parts.getItemByIndex(1).getID());
        // XPathResultItem points at the result's items, so the filter applies to each item's name.
        Item found = parts.getItemsByXPath(Item.XPathResultItem + "[name='b']");
        Assert.Equal(1, found.getItemCount());
        Assert.Equal("B", found.getID());

        Item added = innovator.newItem("Part");
        added.setID("C");
        // appendItem adds the new item to the collection, making 3.
        parts.appendItem(added);
        Assert.Equal(3, parts.getItemCount());
        parts.removeItem(parts.getItemByIndex(0));
        // After the first item is removed, the rest move up one index.
        Assert.Equal("B", parts.getItemByIndex(0).getID());
        Assert.Equal(2, parts.getItemCount());
    }
}
