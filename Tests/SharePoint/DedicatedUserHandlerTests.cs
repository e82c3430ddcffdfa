using System.Text;
using Aras.Tools;
using Aras.WebServices.Sharepoint;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Xunit;

namespace Aras.Tests.SharePoint;

public class DedicatedUserHandlerTests
{
    private static HttpContext Request(string url, string password)
    {
        var context = new DefaultHttpContext();
        context.Request.Headers["SP-Action"] = "GetDocumentLibraries";
        context.Request.Headers["SP-Url"] = Uri.EscapeDataString(url);
        context.Request.Headers["SP-User"] = "sp.reader";
        context.Request.Headers["SP-Password"] = password;
        context.Request.Headers["SP-Domain"] = "CORP";
        context.Response.Body = new MemoryStream();
        new DedicatedUserHandler().ProcessRequest(context);
        return context;
    }

    [Fact]
    public void GetDocumentLibrariesAnswersTheSitesDocumentLibrariesAsXml()
    {
        SharePointServer.Instance.AddAccount("CORP", "sp.reader", "s3cret");
        var site = SharePointServer.Instance.AddSite("http://sp-libraries.test/sites/eng", "Engineering");
        var specs = site.AddList("Specs", 1);
        site.AddList("Tasks", 0);

        var context = Request("http://sp-libraries.test/sites/eng/", "s3cret");

        Assert.Equal(200, context.Response.StatusCode);
        Assert.Equal("text/xml", context.Response.ContentType);
        Assert.Equal($"<docLibs><lib name=\"Specs\" id=\"{specs.Name}\" /></docLibs>",
            Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray()));
    }

    [Fact]
    public void RefusedCredentialsAnswer500WithTheServersMessage()
    {
        SharePointServer.Instance.AddSite("http://sp-refused.test/sites/eng", "Engineering");

        var context = Request("http://sp-refused.test/sites/eng", "wrong");

        Assert.Equal(500, context.Response.StatusCode);
        Assert.Contains("(401)", context.Features.Get<IHttpResponseFeature>()!.ReasonPhrase);
        Assert.Equal(0, context.Response.Body.Length);
    }
}
