/*
 * Sends SOAP requests with bearer tokens to the started server and checks which database each
 * token opens, then checks the log-on form built from a validated token. A token obtained from the
 * sign-in server's token endpoint with the password grant names InnovatorSolutions and gets as far
 * as the licence check. A token the sign-in server did not issue names no database. The class
 * shares the server configuration collection with the other classes that start the server.
 */
using System.Net.Http;
using System.Text.Json;
using Aras.OAuth;
using Aras.OAuth.Model;
using Aras.Server.Core;
using Aras.Server.Core.Authentication;
using Autofac;
using Xunit;

namespace Aras.Tests.Server;

[Collection("Server configuration file")]
public class BearerTokenTests
{
    /// <summary>
    /// A SOAP request that names no database, carrying the bearer token, answered by the started
    /// server (whose start starts the sign-in stand-in at the configured address).
    /// </summary>
    private static Task<string> Answer(Func<Task<string>> bearer) =>
        StartTests.Answer(async request => request.Headers.Add("Authorization", "Bearer " + await bearer()));

    [Fact]
    public async Task ATokenFromTheSignInStandInOpensTheDatabaseItNamesAndMeetsTheLicenceCheck()
    {
        string answer = await Answer(async () =>
        {
            // Registers the user with the sign-in server before asking for a token; the third
            // argument is the database name.
            OAuthServer.Instance.AddUser("tester", "secret", "InnovatorSolutions");
            // The token endpoint is built from the first OAuth server URL in the configuration.
            string url = ((IInnovatorServerConfig)InnovatorServerConfig.GetServerConfig()).GetOAuthServerUrls().First().Value;
            using var http = new HttpClient();
            var response = await http.PostAsync(url + "/connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["username"] = "tester", ["password"] = "secret", ["database"] = "InnovatorSolutions",
            }));
            // Only access_token is read from the JSON answer; an answer without it makes
            // GetProperty throw.
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("access_token").GetString()!;
        });

        // The licence fault shows that the token was accepted and that the database it names was
        // being opened.
        Assert.Contains("<faultstring><![CDATA[The Database is not available:Missing lic_key directive", answer);
    }

    [Fact]
    public async Task ATokenThatTheSignInServerDidNotIssueNamesNoDatabase()
    {
        string answer = await Answer(() => Task.FromResult("eyJhbGciOiJub25lIn0.eyJkYXRhYmFzZSI6Iklubm92YXRvclNvbHV0aW9ucyJ9."));

        // Without a database name, the request fails before any database is opened.
        Assert.Contains("Database name is not provided", answer);
    }

    [Fact]
    public void ABearerLogOnIsCheckedWithTheTokensAuthenticationType()
    {
        using var container = Aras.Tests.Core.RequestScopeTests.BuildContainer();
        using var scope = container.BeginLifetimeScope();
        // The fourth argument of TokenValidationInfo becomes the authentication type, and the
        // scopes are joined with a space, as the next assertion shows.
        var info = Factory.CreateInfo(null, new TokenValidationInfo("tester", "InnovatorSolutions", "t", "pwd", new[] { "openid", "Innovator" }),
            scope.Resolve<Aras.Mediator.IActionProcessor>(), null!);

        // The credentials check reads the authentication type from this form only.
        var bearer = Assert.IsType<BearerTokenAuthenticateInfo>(info);
        Assert.Equal(("tester", "pwd", "openid Innovator"), (bearer.UserName, bearer.AuthenticationType, bearer.Scope));
    }
}
