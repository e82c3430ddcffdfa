/*
 * Colors builds the list "Colors" by name from a fake database that answers by method name and SQL
 * text. The LIST query returns the list L1. The VALUE query bound to @id L1 returns red and blue.
 * Any other select returns no rows. The tests read the list's values, convert multi-value requests
 * with ConvertToSaveInDB, and run two conversions at once on the same list object.
 */
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Xunit;
using static Aras.Tests.Shared.RowsDatabase;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.Core;

public class ListInfoTests
{
    [Fact]
    public void AListLookedUpByNameHasTheValuesOfItsId()
    {
        // Both values of list L1 are expected, in the order red then blue.
        Assert.Equal(new[] { "red", "blue" }, Colors().ValueArr.Select(v => v.Value));
    }

    private static ListInfo Colors()
    {
        // Answers as the database would: the LIST row of the name, the VALUE rows of the list id.
        var database = Fake.Of<IInnovatorDatabase>((m, a) => m.Name switch
        {
            "GetIsolationLevelSqlHintsForCacheQueries" => string.Empty,
            "QuoteName" => $"[{a![0]}]",
            "sqlNull" => "ISNULL",
            "ExecuteSelectCommand" when ((string)a![0]!).Contains("[LIST]") => Rows(["id", "name", "keyed_name"], ["L1", "Colors", "Colors"]),
            "ExecuteSelectCommand" when ((string)a![0]!).Contains("FROM [VALUE]") && (string)((InnovatorDBCommandParameterCollection)a[1]!)["@id"].Value == "L1"
                => Rows(["id", "value", "label", "sort_order"], ["V1", "red", "Red", "1"], ["V2", "blue", "Blue", "2"]),
            "ExecuteSelectCommand" => Rows(["id", "value", "label", "filter", "sort_order"]),
            _ => throw new NotSupportedException(m.Name),
        });

        // The list is found by its name; the last argument is null.
        return ListInfo.Create("Colors", CriteriaType.Name, database, null);
    }

    private static XmlElement Property(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        return doc.DocumentElement!;
    }

    [Fact]
    public void AValueGotBeforeASkipThatFindsNothingIsStoredOnce()
    {
        // A get answers one Value item whose value is red.
        var getRed = Fake.Of<IGetItem>((m, a) => { ((XmlDocument)a![1]!).LoadXml("<Envelope><Body><Result><Item type='Value'><value>red</value></Item></Result></Body></Envelope>"); return null; });
        // A skip answers an empty Result.
        var skipFindsNothing = Fake.Of<ISkipItemModule>((m, a) => { ((XmlDocument)a![1]!).LoadXml("<Envelope><Body><Result/></Body></Envelope>"); return null; });

        // The get contributes red and the skip finds nothing, so "red" must be stored once and not
        // repeated.
        Assert.Equal("red", Colors().MVList.ConvertToSaveInDB(Property("<colors><Item type='Value' action='get'/><Item type='Value' action='skip'/></colors>"), getRed, skipFindsNothing));
    }

    [Fact]
    public void TwoSavesAtOnceThroughTheSameCachedListEachStoreTheirOwnValues()
    {
        var list = Colors().MVList;
        // Converts two identical values 2000 times, so each result is the two values joined by a
        // comma.
        string[] Save(string value) => Enumerable.Range(0, 2000).Select(_ =>
            list.ConvertToSaveInDB(Property($"<colors><Item><value>{value}</value></Item><Item><value>{value}</value></Item></colors>"), null!, null!)).ToArray();

        // Two threads use the same list object at once, so any state shared between conversions
        // would mix red into blue results or the reverse.
        var saves = new[] { "red", "blue" }.AsParallel().WithDegreeOfParallelism(2).Select(Save).ToArray();

        Assert.All(saves[0], stored => Assert.Equal("red,red", stored));
        Assert.All(saves[1], stored => Assert.Equal("blue,blue", stored));
    }
}
