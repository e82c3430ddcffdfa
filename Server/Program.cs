using System.Collections.Specialized;
using System.Reflection;
using System.Text;
using System.Xml;
using Aras.OAuth;
using Aras.OAuth.Model;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Authentication;
using Aras.Server.Core.DependencyInjection;
using Aras.Server.Core.MetadataCacheService;
using Aras.Server.Core.OData;
using Aras.Server.CustomizationsFramework.Autofac;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http.Extensions;

// Modules shipped beside the server (the derived-relationships module) are loaded by assembly name
// from the server's folder.
System.Runtime.Loader.AssemblyLoadContext.Default.Resolving += (context, name) =>
{
    var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
    return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
};

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.WebHost.UseKestrel(options =>
    options.Listen(System.Net.IPAddress.Loopback, builder.Configuration.GetValue("Server:Port", 5080)));

// The request context reads the current request through the accessor, and the session keeps the
// logged-on user between requests.
builder.Services.AddHttpContextAccessor();
builder.Services.AddMemoryCache();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();
builder.Services.AddInnovatorCoreServices();
// Bearer tokens are checked against the OAuth server that the server's configuration names (its
// discovery document, issuer and signing keys). One on this machine is the stand-in
// (stubs/OAuthServer), started below with the users that the settings give it (OAuthServer:Users).
var oauthServerUrl = ((IInnovatorServerConfig)InnovatorServerConfig.GetServerConfig()).GetOAuthServerUrls().FirstOrDefault()?.Value;
builder.Services.AddAuthentication().AddJwtBearer(options =>
{
    options.Authority = oauthServerUrl;
    options.RequireHttpsMetadata = false;
    options.MapInboundClaims = false;
    options.SaveToken = true;
    options.TokenValidationParameters.ValidateAudience = false;
});
// The SharePoint connector's Windows-authentication handler reads the caller's Windows logon from
// the Negotiate (Kerberos) authentication.
builder.Services.AddAuthentication(Microsoft.AspNetCore.Authentication.Negotiate.NegotiateDefaults.AuthenticationScheme).AddNegotiate();
builder.Host.ConfigureContainer<ContainerBuilder>(container =>
    container.RegisterModule(new ArasServerCoreModule(new CustomizationResolver(Array.Empty<Assembly>()))));

var app = builder.Build();
// The sign-in stand-in starts once the server is built, so that only the server is taken for the host.
if (oauthServerUrl != null && new Uri(oauthServerUrl).IsLoopback)
{
    foreach (var user in app.Configuration.GetSection("OAuthServer:Users").GetChildren())
    {
        OAuthServer.Instance.AddUser(user["Name"], user["Password"], user["Database"]);
    }

    OAuthServer.Instance.Listen(oauthServerUrl);
}

app.UseSession();

// What a valid bearer token says (user, database, token, how the user signed in, scopes) is left on
// the request, where the request start reads it (TokenValidationInfoHelper).
app.Use(async (http, next) =>
{
    var result = await http.AuthenticateAsync(JwtBearerDefaults.AuthenticationScheme);
    if (result.Succeeded)
    {
        var token = result.Principal;
        http.Features.Set(new TokenValidationInfo(token.FindFirst("username")?.Value, token.FindFirst("database")?.Value,
            result.Properties.GetTokenValue("access_token"), token.FindFirst("amr")?.Value, token.FindFirst("scope")?.Value.Split(' ')));
    }

    await next();
});

// The agent service's conversion and replication tasks are started once, when the server has
// started, as the first session of the classic pipeline did; the licence check comes first.
app.Lifetime.ApplicationStarted.Register(() => StartAgentService(app));

// SOAP requests: the SOAPACTION header names the action and the body is its envelope; the answer
// (a result or a fault) is the envelope the action writes.
app.MapPost("/Server/InnovatorServer.aspx", async (HttpContext http) =>
{
    var inDom = new XmlDocument();
    var outDom = new XmlDocument();
    try
    {
        inDom.LoadXml(await new StreamReader(http.Request.Body).ReadToEndAsync());
        StartRequest(http).ApplySoapAction.Apply(http.Request.Headers["SOAPACTION"].ToString(), inDom, outDom, true);
    }
    catch (InnovatorServerException e)
    {
        e.ToSoapFault(outDom);
    }
    catch (Exception e)
    {
        Soap.SetErrorMessage(outDom, e, "InnovatorServer");
    }

    http.Response.ContentType = "text/xml; charset=utf-8";
    await http.Response.WriteAsync(outDom.OuterXml);
});

// Metadata requests: MetaData.asmx/GetItemType and the others are the methods of the metadata
// cache service of the same names.
app.MapMethods("/Server/MetaData.asmx/{method}", new[] { "GET", "POST" }, (HttpContext http, string method) =>
{
    var cco = new CallContextInternal(http.RequestServices.GetRequiredService<ILifetimeScope>());
    // The metadata controllers log the user on themselves, in the database the request names; a
    // database that can't be opened is answered as their faults are.
    try
    {
        cco.DB.InitDataBase(cco.ContextII);
        PrepareRequest(http.RequestServices.GetRequiredService<ILifetimeScope>(), cco.DB.DatabaseName);
    }
    catch (InnovatorServerException e)
    {
        var faultDom = new XmlDocument();
        e.ToSoapFault(faultDom);
        new XMLResponse(faultDom, cco.ContextII, cco.Logger).EmitResponse(http);
        return;
    }
    object service = typeof(GetItemForCache).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic) != null
        ? new GetItemForCache(cco)
        : new GetMetadata(cco);
    var serviceMethod = service.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes);
    if (serviceMethod == null || serviceMethod.ReturnType != typeof(IResponse))
    {
        http.Response.StatusCode = StatusCodes.Status404NotFound;
        return;
    }

    ((IResponse)serviceMethod.Invoke(service, null)).EmitResponse(http);
});

// The OData endpoint: the request is authenticated from its token, checked against the OData rules
// and answered through the server's own items.
app.Map("/Server/odata/{**path}", async (HttpContext http) =>
{
    var logger = http.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("OData");
    var body = await new StreamReader(http.Request.Body, Encoding.UTF8).ReadToEndAsync();
    var url = new Uri(http.Request.GetEncodedUrl());
    var headers = new NameValueCollection();
    foreach (var header in http.Request.Headers)
    {
        headers.Add(header.Key, header.Value.ToString());
    }

    var query = new NameValueCollection();
    foreach (var option in http.Request.Query)
    {
        query.Add(option.Key, option.Value.ToString());
    }

    IODataResponse response;
    try
    {
        var cco = StartRequest(http);
        var metadata = http.RequestServices.GetRequiredService<ILifetimeScope>().Resolve<IODataMetadata>();
        var rules = new ODataRules(url, new Uri(url, http.Request.PathBase + "/Server/odata/"), http.Request.Method, headers, query, metadata);
        response = ODataRequestController.ProcessODataRequest(body, metadata, rules, cco.IOMConnection,
            new InnovatorRequestsExecutorForInternalMethods(cco.ApplyItem, cco.GetItem), cco.Guid, logger);
    }
    catch (Exception e)
    {
        response = ODataRequestController.ProcessException(e, logger);
    }

    http.Response.StatusCode = response.StatusCode;
    http.Response.Headers.CacheControl = "no-cache";
    var responseHeaders = response.GetResponseHeaders();
    foreach (string name in responseHeaders)
    {
        http.Response.Headers[name] = responseHeaders[name];
    }

    await http.Response.WriteAsync(response.ResponseContent ?? string.Empty,
        string.IsNullOrEmpty(response.Charset) ? Encoding.UTF8 : Encoding.GetEncoding(response.Charset));
});

// The SharePoint connector: the SP-Action header names what to do with the document library.
app.Map("/Server/SharePoint/DedicatedUserHandler.aspx", (HttpContext http) => new Aras.Tools.DedicatedUserHandler().ProcessRequest(http));
// The same, as the caller's Windows logon, which the Negotiate authentication gives on this route only
// (it holds its handshake on Kestrel's connection).
app.UseWhen(http => http.Request.Path.StartsWithSegments("/Server/SharePoint/WindowsAuthenticationHandler.aspx"), branch => branch.UseAuthentication());
// Marked as set, or the host adds the authentication again before every route.
((IApplicationBuilder)app).Properties["__AuthenticationMiddlewareSet"] = true;
app.Map("/Server/SharePoint/WindowsAuthenticationHandler.aspx", (HttpContext http) => new Aras.Tools.WindowsAuthenticationHandler().ProcessRequest(http));

// The search cluster's indexing agent logs on to this server, as the account its settings name, when a
// reindex asks it for work.
var searchAgent = builder.Configuration.GetSection("EnterpriseSearch:Agent");
Aras.ES.Common.SAL.InProcessSearchService.AgentConnection = () =>
{
    var connection = new Aras.IOM.HttpServerConnection(
        $"http://127.0.0.1:{builder.Configuration.GetValue("Server:Port", 5080)}/Server/InnovatorServer.aspx",
        searchAgent["Database"], searchAgent["User"], searchAgent["Password"], null, null);
    connection.Login();
    return connection;
};

app.Run();

// A SOAP or OData request opens the database it names (its DATABASE header or its token), which is
// prepared once when the server first uses it, and logs its user on from the token it carries, as
// the metadata controllers do; the session's language and time zone are read from the request first.
static ICallContextInternal StartRequest(HttpContext http)
{
    var scope = http.RequestServices.GetRequiredService<ILifetimeScope>();
    var cco = scope.Resolve<ICallContextInternal>();
    cco.DB.InitDataBase(cco.ContextII);
    PrepareRequest(scope, cco.DB.DatabaseName);
    cco.AuthenticateInternal.Authenticate(
        Factory.CreateInfo(cco.ContextII.GetDecodedHeader("AUTHUSERTOKEN"), cco.ContextII.TokenValidationInfo, cco.ActionProcessor, cco.SymmetricAlgorithms),
        new PerformAuthenticationOptionsProvider(new HttpContextAccessor { HttpContext = http }, cco.ContextII.Session).GetPerformAuthenticationOptions());
    return cco;
}

// A refused licence or an agent service that can't be reached is logged; the server runs on.
static void StartAgentService(WebApplication app)
{
    using var scope = app.Services.GetRequiredService<ILifetimeScope>().BeginLifetimeScope();
    var agentServiceHelper = new AgentService.AgentServiceHelper(scope.Resolve<IInnovatorServerConfig>(), scope.Resolve<IFrameworkLicense>());
    agentServiceHelper.AuthKey = "AGENT_AUTH_KEY_PLACEHOLDER";
    try
    {
        if (AgentService.AgentServiceHelper.CanStartProcessors(new Uri($"http://127.0.0.1:{app.Configuration.GetValue("Server:Port", 5080)}/Server/")))
        {
            agentServiceHelper.InvokeAgent(agent => agentServiceHelper.Startup(agent));
        }
    }
    catch (Exception e)
    {
        app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("AgentService").LogError(e, "The agent service was not started: {Reason}", e.Message);
    }
}

public partial class Program
{
    // Each request, once its database is open and before its action runs: the database is prepared
    // once, when the server first uses it, and the session's language and time zone are read from
    // the request (its LOCALE, Accept-Language and TIMEZONE_NAME headers).
    internal static void PrepareRequest(ILifetimeScope scope, string databaseName)
    {
        scope.Resolve<IDatabaseInitializer>().Initialize(databaseName);
        scope.Resolve<ISessionI18nContextInitializer>().Initialize();
    }
}
