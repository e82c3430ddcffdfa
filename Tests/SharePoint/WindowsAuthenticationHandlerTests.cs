/*
 * Checks that the SharePoint handler using Windows authentication refuses a request without a
 * Windows logon, answering 500 with its message in the reason phrase.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Aras.Tests.SharePoint;

[Collection("Server configuration file")]
public class WindowsAuthenticationHandlerTests
{
    [Fact]
    public async Task TheStartedServerRefusesACallerWithoutAWindowsLogon()
    {
        // On Kestrel, on a free port: the Negotiate authentication keeps its handshake on the connection.
        using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host.UseSetting("Server:Port", "0"));
        // UseKestrel switches the factory from the in-memory server to a real listener, and port 0
        // lets the operating system pick a free port.
        factory.UseKestrel();
        using var client = factory.CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, "/Server/SharePoint/WindowsAuthenticationHandler.aspx");
        request.Headers.Add("SP-Action", "GetDocumentLibraries");
        request.Headers.Add("SP-Url", Uri.EscapeDataString("http://127.0.0.1:5091/sites/eng"));

        var response = await client.SendAsync(request);

        Assert.Equal(500, (int)response.StatusCode);
        Assert.Equal("User is not authenticated.", response.ReasonPhrase);
    }
}
