/*
 * Runs the item analysis engine over three Part items with an analyzer that allows only the
 * actions it is given, and checks which items raise a violation. No suppression managers are
 * supplied, so no violation that is found gets suppressed.
 */
using System.Xml;
using Aras.Server.Core.ItemAnalysis;
using Aras.Server.ItemAnalysis;
using Aras.Server.ItemAnalysis.Suppressions;
using Xunit;

namespace Aras.Tests.ItemAnalysis;

public class ItemActionAnalysisTests
{
    /// <summary>
    /// Offers no suppression managers at all, so the suppressor built from it lets every violation
    /// through.
    /// </summary>
    private sealed class NoSuppressions : SuppressionContentManagerProvider
    {
        public override IEnumerable<ISuppressionContentManager> GetSuppressionManagers() => [];
    }

    /// <summary>
    /// Saved search criteria and message queries are checked so that only the allowed actions run.
    /// </summary>
    [Fact]
    public void OnlyTheAllowedItemActionsPass()
    {
        // Only the actions in this list are allowed: it holds an empty entry and get.
        var engine = new ItemAnalysisEngine(new ItemActionAnalyzersProvider(["", "get"]),
            ItemSqlViolationSuppressor.CreateSuppressor(new NoSuppressions()));
        var document = new XmlDocument();
        document.LoadXml("<AML><Item type='Part' action='get'/><Item type='Part'/><Item type='Part' action='delete'/></AML>");
        var results = document.SelectNodes("//Item")!.Cast<XmlElement>()
            .Select(item => engine.AnalyzeItem(new ItemModel(item, ItemDatabaseModel.Empty))).ToList();

        Assert.False(results[0].HasVulnerability);
        // The item with no action attribute passes, as does the get item.
        Assert.False(results[1].HasVulnerability);
        // delete is not in the list, so it gives exactly one violation, of category ItemAction,
        // whose location prints as the action itself.
        var violation = Assert.Single(results[2].Violations);
        Assert.Equal("ItemAction", violation.Category);
        Assert.Equal("delete", violation.Location.ToString());
    }
}
