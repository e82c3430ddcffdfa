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

[Collection("Server configuration file")]
public class HttpServerConnectionTests
{
    [Fact]
    public async Task LoginSendsATokenThatTheSignInServerIssuedForTheUserAndDatabase()
    {
        OAuthServer.Instance.AddUser("conversion", "pw", "InnovatorSolutions");
        OAuthServer.Instance.Listen(((IInnovatorServerConfig)InnovatorServerConfig.GetServerConfig()).GetOAuthServerUrls().First().Value);
        string? authorization = null;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, 0));
        await using var server = builder.Build();
        server.MapPost("/Server/InnovatorServer.aspx", (HttpRequest request) =>
        {
            authorization = request.Headers.Authorization;
            return Results.Text("<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body>"
                + "<Result><id>U1</id></Result></SOAP-ENV:Body></SOAP-ENV:Envelope>", "text/xml");
        });
        await server.StartAsync();

        var connection = new HttpServerConnection(server.Urls.First() + "/Server/InnovatorServer.aspx", "InnovatorSolutions", "conversion", "pw", null, "UTC");
        Assert.False(connection.Login().isError());

        Assert.StartsWith("Bearer ", authorization);
        var token = new JsonWebToken(authorization!.Substring("Bearer ".Length));
        Assert.Equal(("conversion", "InnovatorSolutions"), (token.GetClaim("username").Value, token.GetClaim("database").Value));
    }
}
