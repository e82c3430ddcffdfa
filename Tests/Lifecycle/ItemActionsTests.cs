using System.Reflection;
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Autofac;
using Xunit;
using static Aras.Tests.Core.RequestScopeTests;
using static Aras.Tests.SoapActions.SoapActionHandlersTests;

namespace Aras.Tests.Lifecycle;

[Collection("Server configuration file")]
public class ItemActionsTests
{
    [Fact]
    public void TheLifecycleAndWorkflowItemActionsAreCreatedByName()
    {
        using var container = BuildContainer();
        using var scope = BehindTheLicenceCheck(container);
        var factory = scope.Resolve<IActionsFactory>();

        Assert.All(new[] { "promoteItem", "PromoteItem", "getItemNextStates", "resetLifecycle", "setDefaultLifecycle", "instantiateWorkflow",
            "startWorkflow", "closeWorkflow", "CancelWorkflow", "EvaluateActivity", "ActivateActivity", "BuildProcessReport",
            "ValidateWorkflowMap", "New Workflow Map", "replicate", "EmailItem" },
            name => Assert.NotNull(factory.CreateItemAction(name, new XmlDocument(), new XmlDocument())));
        Assert.All(new[] { "dss_syncAdd", "dss_syncUpdate", "dss_syncPurge" },
            name => Assert.NotNull(factory.CreateItemRelashionshipAction(name, new XmlDocument(), new XmlDocument(), null!, null!, new ApplyItemRelationshipsInstructions())));

        var inDom = new XmlDocument();
        inDom.LoadXml("<Item type='Part' id='0123456789ABCDEF0123456789ABCDEF' action='promoteItem'><state>Released</state></Item>");
        AssertMeetsTheDatabase(() => scope.Resolve<Aras.Server.Core.Lifecycle>().PromoteItem(inDom, new XmlDocument()));
    }

    [Fact]
    public void AResolvedLifecycleHasItsTransactionVersionAndWorkflowServices()
    {
        using var container = BuildContainer();
        using var scope = container.BeginLifetimeScope();

        var lifecycle = scope.Resolve<ILifecycle>();

        Assert.All(new[] { "_transaction", "_versionItem", "_workflow" },
            name => Assert.NotNull(typeof(LifecycleInternal).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(lifecycle)));
    }
}
