/*
 * Checks two VaultServer operations. The first sends a SOAP request to a vault URL and writes the
 * answer or a fault into an output document. The second fills the server variables of a vault URL
 * pattern from the current request. Vault builds a VaultServer with an HTTP client factory and a
 * server environment over an https request to plm.local on port 8080, while its other constructor
 * arguments are null. The first test serves the vault with an HttpListener on a free loopback
 * port, then calls again once nothing is listening.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Aras.Server.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Aras.Tests.Core;

[Collection("Server configuration file")]
public class VaultServerTests
{
    // The server environment of a request to https://plm.local:8080; the parts not on these paths stay null.
    private static VaultServer Vault()
    {
        var http = new DefaultHttpContext();
        http.Request.Scheme = "https";
        http.Request.Host = new HostString("plm.local", 8080);
        var context = new InnovatorContext(new HttpContextAccessor { HttpContext = http }, new HostingEnvironment { ContentRootPath = AppContext.BaseDirectory },
            new InnovatorApplicationState(), session: null, new ConfigurationBuilder().Build(), NullLogger<InnovatorContext>.Instance);
        var httpClients = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        return new VaultServer(null!, null!, httpClients, new ServerEnvironmentInternal(context, null!), null!, null!);
    }

    [Fact]
    public void ARequestReachesTheVaultWithItsSoapActionAndTheAnswerLandsInOutDom()
    {
        // A TcpListener on port 0 gets a free port from the system. It is stopped at once so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The vault URL matches the listener prefix exactly, trailing slash included, since
        // HttpListener prefixes must end in a slash.
        var vault = new VaultInfo("V1", "Default", "http://127.0.0.1:" + port + "/vault/");
        string? soapAction = null, body = null;
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/vault/");
            listener.Start();
            // The continuation serves one request. It records the SOAPACTION header and the body,
            // then replies with a SOAP envelope whose body holds a Result element.
            var served = listener.GetContextAsync().ContinueWith(t =>
            {
                soapAction = t.Result.Request.Headers["SOAPACTION"];
                body = new StreamReader(t.Result.Request.InputStream).ReadToEnd();
                var answer = Encoding.UTF8.GetBytes(Soap.EnvelopeBodyStart + "<Result>done</Result>" + Soap.EnvelopeBodyEnd);
                t.Result.Response.OutputStream.Write(answer);
                t.Result.Response.Close();
            });
            var outDom = new XmlDocument();

            Vault().SendRequestToVaultServer(vault, "<ConfirmDeleteFile/>", "ConfirmDeleteFile", outDom);
            // The call returns with outDom already filled. Waiting on served makes sure the
            // captured header and body are set before they are checked.
            served.Wait();

            Assert.Equal("ConfirmDeleteFile", soapAction);
            Assert.Equal("<ConfirmDeleteFile/>", body);
            Assert.Equal("done", outDom.SelectSingleNode(Soap.EnvelopeBodyResultXPath)?.InnerText);
        }

        // With nothing listening, the failure is written as a fault; no rollback was asked for.
        var faultDom = new XmlDocument();
        // The port is closed by now, so the connection fails, and the failure lands in faultDom as
        // a SOAP fault instead of being thrown.
        Vault().SendRequestToVaultServer(vault, "<ConfirmAddFile/>", "ConfirmAddFile", faultDom, null, null, false, 5000);
        Assert.True(Soap.HasAnyFault(faultDom));
    }

    [Fact]
    public void TransformVaultServerUrlReplacesTheServerVariablesOfTheRequestItem()
    {
        var inDom = new XmlDocument();
        // Each $[...] token names a server variable of the request that Vault's context describes.
        inDom.LoadXml("<Item type='Vault' id='V1'><vault_url_pattern>$[HTTP_PREFIX_SERVER]$[HTTP_HOST_SERVER]$[HTTP_PORT_SERVER]/vault/vaultserver.aspx</vault_url_pattern></Item>");
        var outDom = new XmlDocument();

        Vault().TransformVaultServerUrl(inDom, outDom);

        Assert.Equal("https://plm.local:8080/vault/vaultserver.aspx", outDom.SelectSingleNode(Soap.ResultItemXPath + "/vault_url_pattern")?.InnerText);
    }
}
