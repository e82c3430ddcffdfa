/*
 * Builds an InnovatorContext over an HTTP context accessor, a host environment, application state
 * and an empty configuration. It checks how the context exposes the current request: decoded
 * headers, query, client address, server variables, the physical path and the per-request item
 * bag. A second test passes no HTTP context and expects each of those HTTP-backed members to be
 * null instead of throwing.
 */
using System.Net;
using Aras.Server.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Aras.Tests.Core;

public class InnovatorContextTests
{
    /// <summary>
    /// The session is null here. The content root given is what PhysicalApplicationPath returns.
    /// </summary>
    private static InnovatorContext Context(HttpContext? httpContext) =>
        new InnovatorContext(
            new HttpContextAccessor { HttpContext = httpContext },
            new HostingEnvironment { ContentRootPath = "/srv/innovator" },
            new InnovatorApplicationState(),
            session: null,
            new ConfigurationBuilder().Build(),
            NullLogger<InnovatorContext>.Instance);

    [Fact]
    public void RequestIsReadThroughTheContextAsItsCallersDo()
    {
        var http = new DefaultHttpContext();
        http.Request.Host = new HostString("plm.local", 8080);
        http.Request.QueryString = new QueryString("?id=ABC");
        http.Request.Headers["SOAPACTION"] = "ApplyItem";
        http.Request.Headers["DATABASE"] = "Main%20DB";
        http.Connection.RemoteIpAddress = IPAddress.Parse("10.1.2.3");

        IInnovatorContext context = Context(http);

        Assert.Equal("ApplyItem", context.GetDecodedHeader("SOAPACTION"));
        // Header values are URL-decoded, so %20 comes back as a space. An absent header gives
        // null.
        Assert.Equal("Main DB", context.GetDecodedHeader("DATABASE"));
        Assert.Null(context.GetDecodedHeader("AUTHUSERTOKEN"));
        Assert.Equal("ABC", (string?)context.Request.Query["id"]);
        Assert.Equal("10.1.2.3", context.ClientIPAddress);
        // SERVER_PORT is the port of Request.Host, as text.
        Assert.Equal("8080", context.ServerVariables["SERVER_PORT"]);
        Assert.Equal("/srv/innovator", context.PhysicalApplicationPath);
        context.Items["key"] = "value";
        // Items writes through to HttpContext.Items, so code holding the HTTP context sees values
        // set on the context.
        Assert.Equal("value", http.Items["key"]);
        // CallContext and CallContextInternal take the HTTP objects from the concrete type.
        Assert.Same(http.Response, (context as InnovatorContext)?.HttpResponse);
    }

    [Fact]
    public void OutsideARequestTheHttpMembersAreNull()
    {
        var context = Context(null);

        Assert.Null(context.Request);
        Assert.Null(context.Items);
        Assert.Null(context.GetDecodedHeader("SOAPACTION"));
        Assert.Null(context.ClientIPAddress);
        Assert.Null(context.ServerVariables);
    }
}
