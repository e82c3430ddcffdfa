using System.Net;
using System.Net.Sockets;
using System.Text;
using Aras.Tools;
using Aras.WebServices.Sharepoint;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Aras.Tests.SharePoint;

public class SPDocumentLibraryTests
{
    [Fact]
    public void DocumentFoundByNameDownloadsItsFileIntoTheResponse()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        SharePointServer.Instance.Listen($"http://127.0.0.1:{port}/");
        SharePointServer.Instance.AddAccount("CORP", "sp.writer", "pw");
        var site = SharePointServer.Instance.AddSite($"http://127.0.0.1:{port}/sites/plm", "PLM");
        var drawings = site.AddList("Drawings", 1);
        drawings.AddDocument("a.txt", Encoding.UTF8.GetBytes("drawing a"), @"CORP\sp.writer");
        drawings.AddDocument("b.txt", Encoding.UTF8.GetBytes("drawing b!"), @"CORP\sp.writer");

        var library = new SPConnector(site.Url + "/", new NetworkCredential("sp.writer", "pw", "CORP"))
            .GetSite(site.Url).GetDocumentLibrary(drawings.Name.ToLowerInvariant());
        var document = library.GetDocumentByName("b.txt", null);
        var response = new DefaultHttpContext().Response;
        response.Body = new MemoryStream();
        document.DownloadFile(response);

        Assert.Equal("b.txt", document.GetPropertyValue("FileLeafRef"));
        Assert.Equal("10", response.Headers["Content-Length"]);
        Assert.Equal("drawing b!", Encoding.UTF8.GetString(((MemoryStream)response.Body).ToArray()));
    }
}
