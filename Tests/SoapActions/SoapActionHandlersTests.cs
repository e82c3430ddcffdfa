using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Autofac;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Aras.Tests.Core.RequestScopeTests;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.SoapActions;

[Collection("Server configuration file")]
public class SoapActionHandlersTests
{
    /// <summary>
    /// Starts behind the licence check: the request's database is the configured one, as opening it
    /// would leave it, but not connected (no database server runs here).
    /// </summary>
    internal static ILifetimeScope BehindTheLicenceCheck(IContainer container, Action<ContainerBuilder>? configure = null)
    {
        var scope = container.BeginLifetimeScope(configure ?? (_ => { }));
        scope.Resolve<IDatabase>().InnDatabase = new InnovatorSQLServerDatabase(
            scope.Resolve<IInnovatorServerConfig>().GetDbConnectionConfig("InnovatorSolutions"), ApplicationIntent.ReadWrite, NullLogger.Instance);
        return scope;
    }

    /// <summary>
    /// The query a handler sends to the database fails for want of a connection.
    /// </summary>
    internal static Exception AssertMeetsTheDatabase(Action action)
    {
        var e = Assert.ThrowsAny<InvalidOperationException>(action);
        Assert.Equal("DbDataAdapter", e.TargetSite?.DeclaringType?.Name);
        return e;
    }

    private static XmlDocument Envelope(string action, string request)
    {
        var inDom = new XmlDocument();
        inDom.LoadXml($"<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body><{action}>{request}</{action}></SOAP-ENV:Body></SOAP-ENV:Envelope>");
        return inDom;
    }

    [Theory]
    [InlineData("ApplyMethod", "<Item type='Method' action='MyMethod'/>")]
    [InlineData("GetNextSequence", "<Item type='Sequence' action='get'><name>Part Number</name></Item>")]
    [InlineData("GetAssignedTasks", "<params><workflowTasks>1</workflowTasks><projectTasks>1</projectTasks><actionTasks>1</actionTasks><inBasketViewMode>Both</inBasketViewMode></params>")]
    public void TheDispatcherTakesTheActionToItsHandler(string action, string request)
    {
        using var container = BuildContainer();
        using var scope = BehindTheLicenceCheck(container);

        var e = AssertMeetsTheDatabase(() => scope.Resolve<IApplySoapAction>().Apply(action, Envelope(action, request), new XmlDocument(), true));

        // The handler's own query: not the lookup of the "action not supported" message, nor of a
        // fault for a request it can't take, which read the database too.
        Assert.Contains($"SoapActions.{action}Handler.Invoke", e.StackTrace);
        Assert.DoesNotContain("ErrorLookupInternal.Lookup", e.StackTrace);
    }

    [Fact]
    public void LogOffOverHttpKeepsTheLocksWhenTheRequestSaysSkipUnlock()
    {
        var calls = new List<string>();
        using var container = BuildContainer();
        using var scope = BehindTheLicenceCheck(container, b => b.RegisterInstance(Fake.Of<ILockUnlock>((m, a) => { calls.Add(m.Name); return null; })));
        var dispatcher = scope.Resolve<IApplySoapAction>();

        // The rest of the log-off (the Logout event) then meets the database.
        AssertMeetsTheDatabase(() => dispatcher.Apply("LogOff", Envelope("LogOff", "<logoff skip_unlock='1'/>"), new XmlDocument(), true));
        Assert.Empty(calls);
        AssertMeetsTheDatabase(() => dispatcher.Apply("LogOff", Envelope("LogOff", "<logoff skip_unlock='0'/>"), new XmlDocument(), true));
        Assert.Equal(new[] { nameof(ILockUnlock.UnlockAllLockedItems) }, calls);
    }
}
