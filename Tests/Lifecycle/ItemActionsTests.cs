/*
 * Resolves lifecycle and workflow services from the server's container and checks three things:
 * that item actions are created by name, that a new workflow map is built from the Workflow.xml
 * template with fresh ids, and that a resolved lifecycle has its dependencies filled. The
 * container and the scope come from helpers of other test classes brought in by the static usings.
 * All three tests belong to the xUnit collection named for the server configuration file, so they
 * do not run in parallel with other tests in that collection.
 */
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

        // Both promoteItem and PromoteItem are listed, so the factory must answer to each
        // spelling, and each name must give a non-null action.
        Assert.All(new[] { "promoteItem", "PromoteItem", "getItemNextStates", "resetLifecycle", "setDefaultLifecycle", "instantiateWorkflow",
            "startWorkflow", "closeWorkflow", "CancelWorkflow", "EvaluateActivity", "ActivateActivity", "BuildProcessReport",
            "ValidateWorkflowMap", "New Workflow Map", "replicate", "EmailItem" },
            name => Assert.NotNull(factory.CreateItemAction(name, new XmlDocument(), new XmlDocument())));
        // The dss_sync names are created through the relationship action method instead, each with
        // fresh instructions.
        Assert.All(new[] { "dss_syncAdd", "dss_syncUpdate", "dss_syncPurge" },
            name => Assert.NotNull(factory.CreateItemRelashionshipAction(name, new XmlDocument(), new XmlDocument(), null!, null!, new ApplyItemRelationshipsInstructions())));

        var inDom = new XmlDocument();
        inDom.LoadXml("<Item type='Part' id='0123456789ABCDEF0123456789ABCDEF' action='promoteItem'><state>Released</state></Item>");
        AssertMeetsTheDatabase(() => scope.Resolve<Aras.Server.Core.Lifecycle>().PromoteItem(inDom, new XmlDocument()));
    }

    [Fact]
    public void NewWorkflowMapAnswersTheBlankMapWithNewIdsAndItsPathJoiningTheNewActivities()
    {
        using var container = BuildContainer();
        using var scope = BehindTheLicenceCheck(container);
        var inDom = new XmlDocument();
        inDom.LoadXml("<Item type='Workflow Map' action='New Workflow Map'/>");
        var outDom = new XmlDocument();

        scope.Resolve<IApplyItem>().ApplyItem(inDom, outDom);

        var template = new XmlDocument();
        template.Load(Path.Combine(AppContext.BaseDirectory, "Workflow.xml"));
        var map = (XmlElement)outDom.SelectSingleNode("//Result/Item[@type='Workflow Map']")!;
        var items = map.SelectNodes("descendant-or-self::Item")!.Cast<XmlElement>().ToList();
        // The answer holds as many Item elements as the template, counting the map itself, and
        // each item's id attribute must match its id property.
        Assert.Equal(template.SelectNodes("//Item")!.Count, items.Count);
        Assert.All(items, item => Assert.Equal(item.GetAttribute("id"), item.SelectSingleNode("id")!.InnerText));
        // No new id may reuse a template id or be empty, because the empty string is appended to
        // the set the ids are compared against.
        Assert.Empty(items.Select(item => item.GetAttribute("id"))
            .Intersect(template.SelectNodes("//Item/@id")!.Cast<XmlAttribute>().Select(id => id.Value).Append("")));
        var path = map.SelectSingleNode("//Item[@type='Workflow Map Path']")!;
        // Finds the id of the first activity template whose given flag property is 1; the path
        // must run from the start activity to the end one.
        string Activity(string flag) => ((XmlElement)map.SelectSingleNode($"//Item[@type='Activity Template' and {flag}='1']")!).GetAttribute("id");
        Assert.Equal(Activity("is_start"), path.SelectSingleNode("source_id")!.InnerText);
        Assert.Equal(Activity("is_end"), path.SelectSingleNode("related_id")!.InnerText);
    }

    [Fact]
    public void AResolvedLifecycleHasItsTransactionVersionAndWorkflowServices()
    {
        using var container = BuildContainer();
        // A plain lifetime scope is used here, not the licence-checked one.
        using var scope = container.BeginLifetimeScope();

        var lifecycle = scope.Resolve<ILifecycle>();

        // Reads private instance fields of LifecycleInternal by reflection, so the resolved
        // service must be that class and the field names must match exactly; for a renamed field
        // GetField returns null and the test throws.
        Assert.All(new[] { "_transaction", "_versionItem", "_workflow" },
            name => Assert.NotNull(typeof(LifecycleInternal).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(lifecycle)));
    }
}
