/*
 * Checks that an XML response writes its document to the HTTP response body as UTF-8 XML, with a
 * matching content type and length, and hands back the same document object it was built from.
 */
using System.Text;
using System.Xml;
using Aras.Server.Core;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Aras.Tests.Core;

public class XMLResponseTests
{
    [Fact]
    public void EmitWritesTheDocumentAsUtf8XmlToTheResponse()
    {
        var document = new XmlDocument();
        // The é is a non-ASCII character, so a writer that did not use UTF-8 would produce bytes
        // that fail to round-trip through the UTF-8 decode below.
        document.LoadXml("<Result><Item type=\"Form\" id=\"F1\">é</Item></Result>");
        var http = new DefaultHttpContext();
        http.Response.Body = new MemoryStream();

        IResponse response = new XMLResponse(document, null!, null!);
        response.EmitResponse(http);

        Assert.Same(document, response.GetResponse(http));
        Assert.Equal("text/xml; charset=utf-8", http.Response.ContentType);
        var body = Encoding.UTF8.GetString(((MemoryStream)http.Response.Body).ToArray());
        // ContentLength must equal the bytes actually written, so it has to be counted after
        // encoding rather than from the string length.
        Assert.Equal(http.Response.ContentLength, ((MemoryStream)http.Response.Body).Length);
        var written = new XmlDocument();
        written.LoadXml(body);
        Assert.Equal(document.DocumentElement!.OuterXml, written.DocumentElement!.OuterXml);
    }
}
