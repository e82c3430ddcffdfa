using System.Data;
using System.Xml;
using Aras.Server.Core;
using Aras.Workflow;
using Xunit;

namespace Aras.Tests.Workflow;

public class WorkflowVoteTests
{
    /// <summary>
    /// Every column holds strings, and each row gives its values in column order.
    /// </summary>
    private static InnovatorDataSet Rows(string[] columns, params object[][] rows)
    {
        var table = new DataTable();
        foreach (string column in columns)
        {
            table.Columns.Add(column, typeof(string));
        }

        foreach (object[] row in rows)
        {
            table.Rows.Add(row);
        }

        var dataSet = new DataSet();
        dataSet.Tables.Add(table);
        return new InnovatorDataSet(dataSet);
    }

    private static List<WorkflowProcessPath> Paths(InnovatorDataSet rs)
    {
        var paths = new List<WorkflowProcessPath>();
        while (!rs.Eof)
        {
            paths.Add(new WorkflowProcessPath(rs));
            rs.MoveNext();
        }

        return paths;
    }

    [Fact]
    public void AutomaticActivityLeavesOnlyThroughDefaultPaths()
    {
        var rs = Rows(
            new[] { "id", "name", "source_id", "related_id", "is_default", "is_complete", "is_override" },
            new object[] { "P1", "Approve", "A", "B", "1", "0", "0" },
            new object[] { "P2", "Reject", "A", "C", "0", "0", "1" },
            new object[] { "P3", "Notify", "A", "D", DBNull.Value, DBNull.Value, DBNull.Value },
            new object[] { "P4", "Archive", "A", "E", "1", "1", "0" });

        // P1 and P4 have is_default "1" and are kept, in order, P4 though it is complete; P2
        // (default "0") and P3 (null flags) are dropped, and null input gives an empty list.
        List<WorkflowProcessPath> taken = WorkflowProcessPath.FilterDefaultPaths(Paths(rs));

        Assert.Equal(new[] { "Approve", "Archive" }, taken.Select(p => p.Name));
        Assert.Empty(WorkflowProcessPath.FilterDefaultPaths(null));
    }

    [Fact]
    public void VoteMethodGetsTheFirstVotedPathAndTheAssignment()
    {
        var paths = Paths(Rows(
            new[] { "id", "name", "source_id", "related_id", "is_default", "is_complete", "is_override" },
            new object[] { "P1", "Approve", "A", "B", "1", "0", "0" },
            new object[] { "P2", "Review", "A", "C", "0", "0", "0" }));
        // The values follow the order of PropertiesToSelect; the first, AA1, is the assignment's
        // id.
        var assignmentRs = Rows(ActivityAssignment.PropertiesToSelect, new object[] { "AA1", null, null, "0", "1", "IDENT", null, "50" });
        ActivityAssignment assignment = ActivityAssignment.GetInstance(assignmentRs);
        var item = new XmlDocument().CreateElement("Item");

        // Both paths are given; the first, Approve, is the one written as Path.
        new OnVoteEventArgs(null, assignment, paths.ToArray()).AddRequiredPropertiesToItem(item);

        Assert.Equal("on_vote", item.SelectSingleNode("WorkflowEvent")?.InnerText);
        Assert.Equal("Approve", item.SelectSingleNode("Path")?.InnerText);
        Assert.Equal("AA1", item.SelectSingleNode("AssignmentId")?.InnerText);
    }
}
