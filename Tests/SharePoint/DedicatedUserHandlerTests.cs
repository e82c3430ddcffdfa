/*
 * Drives the SharePoint handler that acts through a dedicated account, both through the started
 * server and directly on an HttpContext. SharePointRequest puts the action, the escaped site URL
 * and the account in SP- headers. It adds the library id and document name when a document is
 * named, and switches to POST when there is a body. The first test lists the libraries, downloads
 * a file, uploads one and reads it back within one server run. The other tests check the handler's
 * 500 answers, whose message travels in the reason phrase.
 */
using System.Net.Http;
using System.Text;
using Aras.Tools;
using Aras.WebServices.Sharepoint;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Aras.Tests.SharePoint;

[Collection("Server configuration file")]
public class DedicatedUserHandlerTests
{
    // The site, library and account of the stand-in's data file (stubs/SharePoint/SharePointServer.xml).
    private const string SiteUrl = "http://127.0.0.1:5091/sites/eng";
    /// <summary>
    /// Id of the Specs library, sent as SP-DocLibId and expected back in the library list.
    /// </summary>
    private const string SpecsId = "{6F1D2C3A-4B5E-4F60-8A71-92B3C4D5E6F7}";

    private static HttpRequestMessage SharePointRequest(string action, string? docName = null, string? body = null)
    {
        // A body decides the method: GET to read, POST to upload.
        var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, "/Server/SharePoint/DedicatedUserHandler.aspx");
        request.Headers.Add("SP-Action", action);
        // The site URL is sent data-escaped so it survives as a header value.
        request.Headers.Add("SP-Url", Uri.EscapeDataString(SiteUrl));
        request.Headers.Add("SP-User", "spuser");
        request.Headers.Add("SP-Password", "sp-password");
        request.Headers.Add("SP-Domain", "CORP");
        if (docName != null)
        {
            request.Headers.Add("SP-DocLibId", SpecsId);
            request.Headers.Add("SP-DocName", docName);
        }
        if (body != null)
        {
            request.Content = new StringContent(body, Encoding.UTF8);
        }
        return request;
    }

    [Fact]
    public async Task TheStartedServerListsDownloadsAndUploadsTheStandInsDocuments()
    {
        using var factory = new WebApplicationFactory<Program>();
        using var client = factory.CreateClient();

        // The four requests run in order against one server, so the download after the upload sees
        // the uploaded content.
        var libraries = await client.SendAsync(SharePointRequest("GetDocumentLibraries"));
        var download = await client.SendAsync(SharePointRequest("DownloadFile", "bolt-spec.txt"));
        var upload = await client.SendAsync(SharePointRequest("UploadFile", "housing-drawing.txt", "Housing drawing, revision B."));
        var uploaded = await client.SendAsync(SharePointRequest("DownloadFile", "housing-drawing.txt"));

        // Tasks is a generic list, not a document library.
        Assert.Equal($"<docLibs><lib name=\"Specs\" id=\"{SpecsId}\" /></docLibs>", await libraries.Content.ReadAsStringAsync());
        Assert.Equal("Bolt specification, revision C.", await download.Content.ReadAsStringAsync());
        Assert.True(upload.IsSuccessStatusCode);
        Assert.Equal("Housing drawing, revision B.", await uploaded.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ARequestWithoutItsUrlGetsTheHandlersMessage()
    {
        using var factory = new WebApplicationFactory<Program>();
        using var client = factory.CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, "/Server/SharePoint/DedicatedUserHandler.aspx");
        request.Headers.Add("SP-Action", "GetDocumentLibraries");

        var response = await client.SendAsync(request);

        Assert.Equal(500, (int)response.StatusCode);
        // Without SP-Url, the handler answers 500 and puts its message in the reason phrase.
        Assert.Equal("Couldn't find 'SP-Url' field.", response.ReasonPhrase);
    }

    [Fact]
    public void RefusedCredentialsAnswer500WithTheServersMessage()
    {
        // Adds a second site to the SharePoint server; the wrong password below makes the
        // handler's call to it fail with 401.
        SharePointServer.Instance.AddSite("http://sp-refused.test/sites/eng", "Engineering");
        var context = new DefaultHttpContext();
        context.Request.Headers["SP-Action"] = "GetDocumentLibraries";
        context.Request.Headers["SP-Url"] = Uri.EscapeDataString("http://sp-refused.test/sites/eng");
        context.Request.Headers["SP-User"] = "spuser";
        context.Request.Headers["SP-Password"] = "wrong";
        context.Request.Headers["SP-Domain"] = "CORP";
        // A MemoryStream body lets the test confirm that nothing was written.
        context.Response.Body = new MemoryStream();

        // The handler is called outside the server pipeline, so the reason phrase is read from the
        // response feature.
        new DedicatedUserHandler().ProcessRequest(context);

        Assert.Equal(500, context.Response.StatusCode);
        // The 401 appears inside the reason phrase, while the status code stays 500.
        Assert.Contains("(401)", context.Features.Get<IHttpResponseFeature>()!.ReasonPhrase);
        Assert.Equal(0, context.Response.Body.Length);
    }
}
