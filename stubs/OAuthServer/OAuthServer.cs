// Stand-in for the OAuth sign-in server that the server's configuration names
// (OAuthServerDiscovery/Urls/Url), which can't be had here. At its address it serves its OpenID
// discovery document and its signing key, and its token endpoint signs a user in with a password for
// a database (the password grant) and issues an access token signed with that key (a JWT: the user,
// the database, how the user signed in, the scopes asked for). Its users are the ones added to it.
// It runs in the server's process, on a loopback address.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Aras.OAuth
{
    internal sealed class OAuthServer
    {
        internal static OAuthServer Instance { get; } = new OAuthServer();

        private readonly RsaSecurityKey _key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
        private readonly ConcurrentDictionary<(string User, string Database), string> _passwords = new();
        private WebApplication _app;

        internal void AddUser(string userName, string password, string database)
        {
            _passwords[(userName, database)] = password;
        }

        /// <summary>
        /// Serves at the url (http, a loopback host) from now on, for the rest of the process; a
        /// second call does nothing.
        /// </summary>
        internal void Listen(string url)
        {
            lock (this)
            {
                if (_app != null)
                {
                    return;
                }

                var address = new Uri(url);
                string issuer = address.GetLeftPart(UriPartial.Path).TrimEnd('/');
                string path = address.AbsolutePath.TrimEnd('/');
                var builder = WebApplication.CreateSlimBuilder();
                builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, address.Port));
                var app = builder.Build();
                app.MapGet(path + "/.well-known/openid-configuration", () => Results.Json(new Dictionary<string, string>
                {
                    ["issuer"] = issuer,
                    ["jwks_uri"] = issuer + "/.well-known/jwks",
                    ["token_endpoint"] = issuer + "/connect/token",
                }));
                app.MapGet(path + "/.well-known/jwks", () =>
                {
                    var parameters = _key.Rsa.ExportParameters(false);
                    return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = SecurityAlgorithms.RsaSha256, kid = _key.KeyId, n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent) } } });
                });
                app.MapPost(path + "/connect/token", async (HttpRequest request) =>
                {
                    var form = await request.ReadFormAsync();
                    if (form["grant_type"] != "password")
                    {
                        return Results.Json(new { error = "unsupported_grant_type" }, statusCode: StatusCodes.Status400BadRequest);
                    }

                    string userName = form["username"], database = form["database"];
                    if (!_passwords.TryGetValue((userName, database), out string password) || password != form["password"])
                    {
                        return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);
                    }

                    var claims = new Dictionary<string, object> { ["username"] = userName, ["database"] = database, ["amr"] = "pwd" };
                    if (!string.IsNullOrEmpty(form["scope"]))
                    {
                        claims["scope"] = form["scope"].ToString();
                    }

                    string token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
                    {
                        Issuer = issuer,
                        Claims = claims,
                        Expires = DateTime.UtcNow.AddHours(1),
                        SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.RsaSha256),
                    });
                    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
                });
                app.StartAsync().GetAwaiter().GetResult();
                _app = app;
            }
        }
    }
}
