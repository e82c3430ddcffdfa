/*
 * Checks login over HTTP with tokens from the sign-in server. A loopback Kestrel app plays the
 * Innovator server, and it can see each request through a callback. The OAuth server is a shared
 * instance that listens at the first OAuth URL in the server configuration, and users are added to
 * it by name, password and database. One test checks the bearer token's claims. The other checks
 * that a refused sign-in reaches no server request, and that a later login tries again.
 */
using System.Net;
using Aras.IOM;
using Aras.OAuth;
using Aras.Server.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.JsonWebTokens;
using Xunit;

namespace Aras.Tests.IOM;

/// <summary>
/// The tests share the server configuration file through this xUnit collection, so they do not run
/// in parallel with other tests in the same collection.
/// </summary>
[Collection("Server configuration file")]
public class HttpServerConnectionTests
{
    /// <summary>
    /// A server that answers every request with the user U1, after it hands the request to onRequest.
    /// </summary>
    private static async Task<WebApplication> StartServer(Action<HttpRequest> onRequest)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system choose a free loopback port, which the tests read back from
        // server.Urls.
        builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, 0));
        var server = builder.Build();
        // Each POST to the server path is passed to onRequest first, and is then answered with a
        // SOAP result whose id is U1.
        server.MapPost("/Server/InnovatorServer.aspx", (HttpRequest request) =>
        {
            onRequest(request);
            return Results.Text("<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body>"
                + "<Result><id>U1</id></Result></SOAP-ENV:Body></SOAP-ENV:Envelope>", "text/xml");
        });
        await server.StartAsync();
        return server;
    }

    [Fact]
    public async Task LoginSendsATokenThatTheSignInServerIssuedForTheUserAndDatabase()
    {
        OAuthServer.Instance.AddUser("conversion", "pw", "InnovatorSolutions");
        OAuthServer.Instance.Listen(((IInnovatorServerConfig)InnovatorServerConfig.GetServerConfig()).GetOAuthServerUrls().First().Value);
        string? authorization = null;
        // The callback captures the Authorization header that the login sends.
        await using var server = await StartServer(request => authorization = request.Headers.Authorization);

        var connection = new HttpServerConnection(server.Urls.First() + "/Server/InnovatorServer.aspx", "InnovatorSolutions", "conversion", "pw", null, "UTC");
        Assert.False(connection.Login().isError());

        Assert.StartsWith("Bearer ", authorization);
        // The header value after "Bearer " is parsed as a JWT so its claims can be read.
        var token = new JsonWebToken(authorization!.Substring("Bearer ".Length));
        Assert.Equal(("conversion", "InnovatorSolutions"), (token.GetClaim("username").Value, token.GetClaim("database").Value));
    }

    [Fact]
    public async Task ARefusedSignInIsTheErrorThatLoginReturnsAndTheNextLoginSignsInAgain()
    {
        OAuthServer.Instance.AddUser("refused", "pw", "InnovatorSolutions");
        OAuthServer.Instance.Listen(((IInnovatorServerConfig)InnovatorServerConfig.GetServerConfig()).GetOAuthServerUrls().First().Value);
        int requests = 0;
        await using var server = await StartServer(_ => requests++);
        // The connection is given the password "wrong", while the sign-in server only knows "pw"
        // for this user.
        var connection = new HttpServerConnection(server.Urls.First() + "/Server/InnovatorServer.aspx", "InnovatorSolutions", "refused", "wrong", null, "UTC");

        Item refused = connection.Login();

        Assert.True(refused.isError());
        Assert.Contains("400 {\"error\":\"invalid_grant\"}", refused.getErrorString());
        // The refused sign-in stops login before any request reaches the server, and no user id is
        // set.
        Assert.Equal((0, null), (requests, connection.getUserID()));

        // Registering "wrong" as the user's password makes the same credentials valid. The next
        // login then succeeds, so the connection does not keep the earlier failure.
        OAuthServer.Instance.AddUser("refused", "wrong", "InnovatorSolutions");
        Assert.False(connection.Login().isError());
        Assert.Equal("U1", connection.getUserID());
    }
}
