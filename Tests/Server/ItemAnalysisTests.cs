/*
 * Runs the where attributes of a Part get request through the item analysis engine, with three
 * analyzers and an optional suppression file. Analyze builds the item XML, a database model of
 * table PART with item_number and state, and a suppressor that reads from the given folder, then
 * returns the engine's result. The theory maps each where text either to the category of its first
 * violation or to no violation.
 */
using System.Xml;
using Aras.Server.Core.ItemAnalysis;
using Aras.Server.ItemAnalysis;
using Aras.Server.ItemAnalysis.Analyzers;
using Aras.Server.ItemAnalysis.Suppressions;
using Aras.Server.ItemAnalysis.Suppressions.Core;
using Xunit;

namespace Aras.Tests.Server;

public class ItemAnalysisTests
{
    private sealed class WhereAnalyzers : IAnalyzersProvider
    {
        public IReadOnlyCollection<IItemAnalyzer> GetAnalyzers() => new IItemAnalyzer[]
        {
            new DeprecateSubSelectInWhereClauseAnalyzer(),
            new ColumnsInWhereMatchItemPropertiesAnalyzer(),
            new CallFunctionInWhereAnalyzer(),
        };
    }

    private static ItemAnalysisResult Analyze(string where, string suppressionsFolder = null)
    {
        var document = new XmlDocument();
        document.LoadXml("<Item type='Part' action='get'/>");
        document.DocumentElement!.SetAttribute("where", where);
        // Only item_number and state are columns of PART, so owner_id is reported as not matching
        // an item property.
        var model = new ItemModel(document.DocumentElement, new ItemDatabaseModel("PART", new[]
        {
            new PropertyDatabaseModel("item_number", false, null),
            new PropertyDatabaseModel("state", false, null),
        }));
        var suppressor = ItemSqlViolationSuppressor.CreateSuppressor(new FileBaseContentContentManagerProvider(suppressionsFolder));
        return new ItemAnalysisEngine(new WhereAnalyzers(), suppressor).AnalyzeItem(model);
    }

    [Theory]
    [InlineData("[PART].item_number like 'A%' and [PART].state = 'Released'", null)]
    [InlineData("item_number in (select keyed_name from [USER])", "SubSelectInWhere")]
    [InlineData("owner_id = 'x'", "ColumnsInWhereMatchItemProperties")]
    [InlineData("item_number = innovator.GetSecret()", "CallFunctionInWhere")]
    [InlineData("1=1) drop table [PART] --", "SqlSyntaxError")]
    public void WhereAttributeIsAnalysed(string where, string expectedCategory)
    {
        var result = Analyze(where);

        Assert.Equal(expectedCategory != null, result.HasVulnerability);
        if (expectedCategory != null)
            Assert.Equal(expectedCategory, result.Violations[0].Category);
    }

    [Fact]
    public void SuppressionFileLetsAnAcceptedViolationThrough()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The suppressor reads this file from the folder; each entry pairs a category with an item
        // type.
        File.WriteAllText(Path.Combine(folder, "ItemAnalysisSuppressions.xml"),
            "<Suppressions><Suppression category='CallFunctionInWhere' itemType='Part'/></Suppressions>");

        Assert.False(Analyze("item_number = innovator.GetSecret()", folder).HasVulnerability);
        // Suppression applies per category, so the column violation in the same Part request still
        // counts.
        Assert.True(Analyze("owner_id = 'x'", folder).HasVulnerability);
    }
}
