/*
 * Server methods compiled and run through the real container built by
 * RequestScopeTests.BuildContainer, with each test in its own lifetime scope. GiveMethod puts a
 * Method row into the scope's cache under its key. StartRequest gives the scope an HTTP context
 * with a SOAP action and an in-memory session. LogOn starts such a request and then sets the
 * session's language and time zone, caches the identity list for one identity, and holds that
 * identity for the user. The collection attribute keeps these tests from running in parallel with
 * others in the same collection.
 */
using System.Xml;
using Aras.IOME;
using Aras.Server.Core;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DependencyInjection;
using Aras.Server.Core.MetaDataInfo;
using Aras.Server.Core.ServerEvent;
using Aras.Server.Core.SoapActions;
using Aras.Server.CustomizationsFramework.Autofac;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Aras.Server.Core.Application.IdentityList;
using Aras.Server.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.Methods;

/// <summary>
/// Server methods compiled and run through the evaluator of the container as Program.cs builds it,
/// behind the licence check, with the Method rows given to the method cache as the database would give them.
/// </summary>
[Collection("Server configuration file")]
public class ServerMethodTests
{
    /// <summary>
    /// A Method row as the cache reads it from the database.
    /// </summary>
    private static CacheMethodInfo GiveMethod(ILifetimeScope scope, string id, string name, string type, string code)
    {
        var row = new XmlDocument();
        // A Method row with empty fields, filled in below.
        row.LoadXml("<Item type='Method'><name/><method_type/><method_code/><execution_allowed_to/></Item>");
        row.DocumentElement!.SetAttribute("id", id);
        row.SelectSingleNode("//name")!.InnerText = name;
        row.SelectSingleNode("//method_type")!.InnerText = type;
        row.SelectSingleNode("//method_code")!.InnerText = code;
        // World as execution_allowed_to lets any user run the method.
        row.SelectSingleNode("//execution_allowed_to")!.InnerText = SysIdentities.World;
        var method = CacheHelper.MethodInfoAsIfFromCache(row.DocumentElement);
        // Stores the method under its cache key, so lookups by id find it, and returns what the
        // cache holds for that key.
        return scope.Resolve<ICache>().CacheDriver(CacheMethodInfo.GetKey(id), _ => method);
    }

    /// <summary>
    /// A request with a session, as the server gives each one.
    /// </summary>
    private static void StartRequest(ILifetimeScope scope, string soapAction)
    {
        // Request services resolve from the test's scope.
        var http = new DefaultHttpContext { RequestServices = new AutofacServiceProvider(scope) };
        http.Request.Headers["SOAPACTION"] = soapAction;
        // An in-memory distributed session with key "s1", a 20-minute idle timeout, a 1-minute I/O
        // timeout and a new session key.
        http.Features.Set<ISessionFeature>(new SessionFeature
        {
            Session = new DistributedSession(new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions())), "s1",
                TimeSpan.FromMinutes(20), TimeSpan.FromMinutes(1), () => true, NullLoggerFactory.Instance, isNewSessionKey: true),
        });
        // Components reading the current request through the accessor see this context.
        scope.Resolve<IHttpContextAccessor>().HttpContext = http;
    }

    /// <summary>
    /// What the log-on leaves for the request: the user's identities held in the session (with the
    /// identity list's row as the database gives it) and the session's time zone.
    /// </summary>
    private static void LogOn(ILifetimeScope scope, string identityId)
    {
        StartRequest(scope, "ApplyItem");
        // The session's time zone is UTC and its language is "en"; any other question throws.
        scope.Resolve<ISessionI18nContextInitializer>().Initialize(
            Fake.Of<ISessionI18nContext>((m, a) => m.Name switch { "GetTimeZone" => "UTC", "GetLanguageCode" => "en", _ => throw new NotSupportedException(m.Name) }));
        // The id of the identity list made of the one identity.
        var listId = scope.Resolve<Aras.Server.Core.Application.IdentityList.Id.Generate.Query>()
            .Ask(new Aras.Server.Core.Application.IdentityList.Id.Generate.Request(identityId)).GeneratedId;
        // The identity list's cache entry, stamped with the current time as its last activity.
        scope.Resolve<ICache>().CacheDriverNotNull(IdentityListInfoCacheable.GetKey(listId),
            _ => new IdentityListInfoCacheable { IdentityListId = listId, IdentityList = identityId, LastActivityTime = DateTime.UtcNow });
        // The one identity is passed in both lists.
        scope.Resolve<IIdentityIdsContainerHolder>().Hold(scope.Resolve<IIdentitiesContainerFactory>().Create(new[] { identityId }, new[] { identityId }));
    }

    /// <summary>
    /// The text of the first Result in the response.
    /// </summary>
    private static string ResultOf(XmlDocument outDom) => outDom.SelectSingleNode("//Result")!.InnerText;

    [Fact]
    public void ACSharpAndAVisualBasicMethodCompileAndRunByIdAndReturnTheirResult()
    {
        // A fresh container for each test, so methods cached by one test are not seen by another.
        using var container = Aras.Tests.Core.RequestScopeTests.BuildContainer();
        using var scope = container.BeginLifetimeScope();
        GiveMethod(scope, "C0000000000000000000000000000001", "cs_greet", "C#", "return this.getInnovator().newResult(\"C# \" + this.getProperty(\"who\"));");
        // The Visual Basic version uses Me and & where C# uses this and +.
        GiveMethod(scope, "B0000000000000000000000000000001", "vb_greet", "VB", "Return Me.getInnovator().newResult(\"VB \" & Me.getProperty(\"who\"))");
        var evaluator = scope.Resolve<IMethodEvaluator>();

        var answers = new List<string>();
        foreach (var id in new[] { "C0000000000000000000000000000001", "B0000000000000000000000000000001" })
        {
            var inDom = new XmlDocument();
            inDom.LoadXml("<Item type='Method'><who>ann</who></Item>");
            var outDom = new XmlDocument();
            // Runs by id with no permission check and no event data.
            evaluator.ExecuteMethodById(id, inDom, outDom, EventSpecificData.NullData, null, CheckPermissionsMode.NoCheck);
            answers.Add(ResultOf(outDom));
        }

        // Each method's result carries its language prefix and the request's "who" value.
        Assert.Equal(new[] { "C# ann", "VB ann" }, answers);
    }

    [Fact]
    public void CompilingAMethodWithACompileErrorAnswersItsErrors()
    {
        using var container = Aras.Tests.Core.RequestScopeTests.BuildContainer();
        using var scope = container.BeginLifetimeScope();
        StartRequest(scope, "CompileMethod");
        var inDom = new XmlDocument();
        // The method code uses an undefined name, so compiling it fails.
        inDom.LoadXml("<Item type='Method' id='C0000000000000000000000000000002'><name>cs_broken</name><method_type>C#</method_type>"
            + "<method_code>return noSuchName;</method_code></Item>");
        var outDom = new XmlDocument();

        scope.Resolve<IApplySoapAction>().Apply("CompileMethod", inDom, outDom, true);

        var status = outDom.SelectSingleNode("//Result/status")!.InnerText;
        // The status starts with "ERROR: " followed by the method's id and a dot.
        Assert.StartsWith("ERROR: C0000000000000000000000000000002.", status);
        // The compiler's own error code and message are passed through.
        Assert.Contains("error CS0103: The name 'noSuchName' does not exist", status);
    }

    [Fact]
    public void AnEventMethodRunsForItsEventWithItsEventData()
    {
        using var container = Aras.Tests.Core.RequestScopeTests.BuildContainer();
        using var scope = container.BeginLifetimeScope();
        // eventData in the method code gives access to the event's data.
        var method = GiveMethod(scope, "C0000000000000000000000000000003", "cs_on_logout", "C#",
            "return this.getInnovator().newResult(\"bye \" + eventData.LoginName);");
        var inDom = new XmlDocument();
        inDom.LoadXml("<Item/>");
        var outDom = new XmlDocument();

        // Run as a Logout event whose arguments carry the login name "ann".
        scope.Resolve<IMethodEvaluator>().ExecuteMethod(method, inDom, outDom, EventSpecificData.Logout, new LogoutEventArgs("ann"), CheckPermissionsMode.NoCheck);

        Assert.Equal("bye ann", ResultOf(outDom));
    }

    [Fact]
    public void AnUpdateBodyRunsForItsRootUserWithItsData()
    {
        using var container = Aras.Tests.Core.RequestScopeTests.BuildContainer();
        using var scope = container.BeginLifetimeScope();
        // The update runs for a logged-on super user.
        LogOn(scope, SysIdentities.SuperUser);
        var data = new XmlDocument();
        data.LoadXml("<Data><part>P-1</part></Data>");

        // The update body reads the request's "name" property and the Data/part text of the data
        // passed in.
        var outDom = scope.Resolve<ICommand<Aras.Server.Core.AppliedUpdate.RunUpdate.Request, XmlDocument>>().Execute(
            new Aras.Server.Core.AppliedUpdate.RunUpdate.Request("1", "upd_parts", data.DocumentElement!,
                "return this.getInnovator().newResult(this.getProperty(\"name\") + \" \" + this.node.SelectSingleNode(\"Data/part\").InnerText);",
                "C#", false, null));

        Assert.Equal("upd_parts P-1", ResultOf(outDom));
    }

    [Fact]
    public void AnEnvironmentAttributeOfAPolicyIsEvaluatedByItsMethod()
    {
        using var container = Aras.Tests.Core.RequestScopeTests.BuildContainer();
        using var scope = container.BeginLifetimeScope();
        // The user holds a single ordinary identity.
        LogOn(scope, "A0000000000000000000000000000001");
        // The template comment on the first line selects the EnvironmentAttribute event handler
        // template; the code sets "north" for "$region" and null for any other name.
        GiveMethod(scope, "C0000000000000000000000000000004", "cs_region", "C#",
            "// MethodTemplateName=CSharp:EventHandler<Aras.Server.Core.AccessControl.EnvironmentAttribute>;\n"
            + "eventArgs.SetValue(eventArgs.Name == \"$region\" ? \"north\" : null);");
        // The attribute "$region" is a string evaluated by the method above.
        var attribute = new EnvironmentAttributeInfo("E0000000000000000000000000000001", "$region", string.Empty, InnovatorDataType.string_, "C0000000000000000000000000000004");
        // The attribute list the environment module reads from the cache.
        scope.Resolve<ICache>().CacheDriverNotNull(EnvironmentAttributeList.GetKey(), _ => new EnvironmentAttributeList(new[] { attribute }));
        var environment = scope.Resolve<IEnvironmentAttributeModuleInternal>();

        environment.EvaluateEnvironmentAttributes();

        // The serialized attributes have to contain the value the method set.
        Assert.Contains("north", environment.SerializeEvaluatedEnvironmentAttributes());
    }

    [Fact]
    public void AMethodCalledAfterAnUncheckedInternalMethodIsStillCheckedForItsUser()
    {
        using var container = Aras.Tests.Core.RequestScopeTests.BuildContainer();
        using var scope = container.BeginLifetimeScope();
        LogOn(scope, "A0000000000000000000000000000001");
        // An internal method, run below without a permission check.
        var onBeforeGet = GiveMethod(scope, "D0000000000000000000000000000001", "SecureMessageMarkupOnBeforeGet", "Internal",
            "Aras.Server.Core.SecureMessageMarkupOnBeforeGet");
        var row = new XmlDocument();
        // The method may be run only by identity B0000000000000000000000000000001, which the
        // logged-on user does not hold.
        row.LoadXml("<Item type='Method' id='C0000000000000000000000000000005'><name>cs_admins_only</name><method_type>C#</method_type>"
            + "<method_code>return this.getInnovator().newResult(\"ran\");</method_code>"
            + "<execution_allowed_to>B0000000000000000000000000000001</execution_allowed_to></Item>");
        var adminsOnly = CacheHelper.MethodInfoAsIfFromCache(row.DocumentElement!);
        var evaluator = scope.Resolve<IMethodEvaluator>();

        // The unchecked run comes first, so any lifting of checks it left behind would apply to
        // the next call.
        evaluator.ExecuteMethod(onBeforeGet, new XmlDocument(), new XmlDocument(), EventSpecificData.NullData, null, CheckPermissionsMode.NoCheck);
        var outDom = new XmlDocument();
        // Checked on each level, the call has to be refused for this user.
        var refused = Assert.Throws<InnovatorServerException>(() =>
            evaluator.ExecuteMethod(adminsOnly, new XmlDocument(), outDom, EventSpecificData.NullData, null, CheckPermissionsMode.CheckOnEachLevel));

        Assert.Contains("Insufficient permissions for method execution [cs_admins_only]", refused.Message);
    }

    [Fact]
    public void AVersion1OnAfterCopyMethodGetsTheResponseOfTheCopyAsItIs()
    {
        // The copy's response, a full envelope around the copied Part.
        var response = new XmlDocument();
        response.LoadXml("<Envelope><Body><Result><Item type='Part' id='D0000000000000000000000000000002'><name>copy</name></Item></Result></Body></Envelope>");
        string? root = null;
        // The cache getter answers a cache that returns null; other calls record the name of the
        // root element of the second argument's document.
        var evaluator = Fake.Of<IMethodEvaluator>((m, a) => m.Name == "get_CacheMethod" ? Fake.Of<ICacheMethod>((_, _) => null) : root = ((XmlDocument)a![1]!).DocumentElement!.Name);
        // A server event on onAfterCopy with event_version version_1.
        var onAfterCopy = new ServerEventInfo(Aras.Tests.Shared.RowsDatabase.Rows(["id", "is_required", "related_id", "server_event", "source_id", "event_version"],
            ["E1", "0", "C1", "onAfterCopy", "P", "version_1"]));

        // The response is the key of the single entry passed as the copy's result.
        new VersionExecuteStrategy(Errors, null!, evaluator, null!).ExecuteServerEvent(new XmlDocument(), null!, EventSpecificData.OnAfterCopy, new() { { response, null! } }, onAfterCopy);

        // The method has to get the response envelope itself, not an element taken from inside it.
        Assert.Equal("Envelope", root);
    }
}
