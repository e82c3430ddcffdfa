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

        var list = ListInfo.Create("Colors", CriteriaType.Name, database, null);

        Assert.Equal(new[] { "red", "blue" }, list.ValueArr.Select(v => v.Value));
    }
}
