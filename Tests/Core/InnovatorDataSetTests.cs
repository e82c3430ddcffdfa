/*
 * Wraps ADO.NET DataSets in InnovatorDataSet and checks how rows are read. This covers row order
 * through Enumerate, text flags read as bool, a default for database nulls, lookup by a type known
 * only at run time, and the move to the next table with NextRecordset. SelectResult builds the
 * two-row table the first two tests share.
 */
using System.Data;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;
using Xunit;

namespace Aras.Tests.Core;

public class InnovatorDataSetTests
{
    private static IInnovatorDataSet SelectResult()
    {
        var table = new DataTable();
        table.Columns.Add("id", typeof(string));
        table.Columns.Add("is_current", typeof(string));
        table.Columns.Add("note", typeof(string));
        table.Rows.Add("A1", "1", "first");
        // The DBNull note is what the indexer default and the null from GetValueOfType are checked
        // against.
        table.Rows.Add("B2", "0", DBNull.Value);
        var dataSet = new DataSet();
        dataSet.Tables.Add(table);
        return new InnovatorDataSet(dataSet);
    }

    [Fact]
    public void RowsAreReadInOrderWithBooleanFlagsAndNullDefaults()
    {
        using var rows = SelectResult();

        var read = rows.Enumerate()
            .Select(r => (Id: r.GetValue<string>("id"), Current: r.GetValue<bool>("is_current"), Note: (string)r["note", "none"]))
            .ToList();

        // is_current "1" reads as true and "0" as false. The DBNull note takes the default "none"
        // passed to the indexer.
        Assert.Equal(new[] { ("A1", true, "first"), ("B2", false, "none") }, read);
        // Once Enumerate has gone through every row, the set is at its end.
        Assert.True(rows.Eof);
    }

    [Fact]
    public void ValueOfTypeChosenAtRunTimeFollowsTheSameBooleanRule()
    {
        using var rows = SelectResult();
        // One MoveNext puts the cursor on B2, whose flag is "0", so GetValueOfType gives false for
        // it.
        rows.MoveNext();

        Assert.Equal(false, rows.GetValueOfType("is_current", typeof(bool)));
        Assert.Null(rows.GetValueOfType("note", typeof(string)));
    }

    [Fact]
    public void NextRecordsetStartsAtTheFirstRowOfTheNextTable()
    {
        var dataSet = new DataSet();
        foreach (var ids in new[] { new[] { "A1", "B2" }, new[] { "C3" } })
        {
            var table = new DataTable();
            table.Columns.Add("id", typeof(string));
            foreach (var id in ids)
            {
                table.Rows.Add(id);
            }
            dataSet.Tables.Add(table);
        }
        using var rows = new InnovatorDataSet(dataSet);

        // NextRecordset leaves the unread rows of the first table behind and stands on the first
        // row of the second.
        rows.NextRecordset();

        Assert.False(rows.Eof);
        Assert.Equal("C3", rows.GetValue<string>("id"));
    }
}
