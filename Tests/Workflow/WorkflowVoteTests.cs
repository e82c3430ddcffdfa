/*
 * Tests workflow path selection, the properties a vote event adds to its item, and the closing of
 * a process when its end activity is activated. Row sets are built in memory and read with the
 * same cursor the workflow code uses. The last test answers the process validation's SQL through a
 * row database that picks rows by query prefix.
 */
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.SoapActions;
using Aras.Tests.Shared;
using Aras.Workflow;
using Xunit;
using static Aras.Tests.Shared.RowsDatabase;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.Workflow;

public class WorkflowVoteTests
{
    /// <summary>
    /// Walks the row set to its end, one path per row, so the list keeps row order.
    /// </summary>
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
        // P3 has nulls for all three flags, while P4 is both default and complete.
        var rs = Rows(
            new[] { "id", "name", "source_id", "related_id", "is_default", "is_complete", "is_override" },
            new object[] { "P1", "Approve", "A", "B", "1", "0", "0" },
            new object[] { "P2", "Reject", "A", "C", "0", "0", "1" },
            new object[] { "P3", "Notify", "A", "D", DBNull.Value, DBNull.Value, DBNull.Value },
            new object[] { "P4", "Archive", "A", "E", "1", "1", "0" });

        // Only paths with is_default 1 are kept, in their order; P2's 0 and P3's null both drop
        // out whatever their other flags say.
        List<WorkflowProcessPath> taken = WorkflowProcessPath.FilterDefaultPaths(Paths(rs));

        Assert.Equal(new[] { "Approve", "Archive" }, taken.Select(p => p.Name));
        // A null list yields an empty list rather than an exception.
        Assert.Empty(WorkflowProcessPath.FilterDefaultPaths(null));
    }

    [Fact]
    public void VoteMethodGetsTheFirstVotedPathAndTheAssignment()
    {
        var paths = Paths(Rows(
            new[] { "id", "name", "source_id", "related_id", "is_default", "is_complete", "is_override" },
            new object[] { "P1", "Approve", "A", "B", "1", "0", "0" },
            new object[] { "P2", "Review", "A", "C", "0", "0", "0" }));
        // One assignment row laid out in the order of PropertiesToSelect, its first column the id
        // AA1.
        var assignmentRs = Rows(ActivityAssignment.PropertiesToSelect, new object[] { "AA1", null, null, "0", "1", "IDENT", null, "50" });
        ActivityAssignment assignment = ActivityAssignment.GetInstance(assignmentRs);
        var item = new XmlDocument().CreateElement("Item");

        // Both paths are passed; the vote item gets the event name, one path and the assignment
        // id.
        new OnVoteEventArgs(null, assignment, paths.ToArray()).AddRequiredPropertiesToItem(item);

        Assert.Equal("on_vote", item.SelectSingleNode("WorkflowEvent")?.InnerText);
        // The path is Approve, the first of the two passed.
        Assert.Equal("Approve", item.SelectSingleNode("Path")?.InnerText);
        Assert.Equal("AA1", item.SelectSingleNode("AssignmentId")?.InnerText);
    }

    [Fact]
    public void TheEndActivityOfAValidatedProcessClosesTheProcess()
    {
        string[] processColumns = { "id", "name", "sub_of", "state", "locked_by_id", "process_owner", "created_by_id" };
        object[] process = { "WP", "Process", null, "Active", null, null, "U" };
        // SQL starting with SELECT act.id sees the single activity END, SQL starting with SELECT
        // id, sees the process row, and any other query finds no rows.
        var database = new RowsDatabase(sql => sql.StartsWith("SELECT act.id", StringComparison.Ordinal)
            ? Rows(new[] { "id" }, new object[] { "END" })
            : sql.StartsWith("SELECT id,", StringComparison.Ordinal) ? Rows(processColumns, process) : Rows(new[] { "id" }));
        // Every item lookup returns the End activity, flagged is_end and not automatic.
        var getItem = Fake.Of<IGetItem>((m, a) => Rows(
            new[] { "id", "name", "state", "is_auto", "is_start", "is_end", "subflow", "escalate_to", "managed_by_id", "wait_for_all_votes", "cloned_as" },
            new object[] { "END", "End", "Pending", "0", "0", "1", null, null, null, "0", null }));
        var transformed = new List<string>();
        // The context answers every call with CloseWorkflow, and the name transformer records each
        // action name and returns it unchanged.
        var validation = new WorkflowProcessValidation(Fake.Of<IDatabase>((m, a) => database), null, getItem,
            Fake.Of<IWorkflow>((m, a) => null), null, null, Fake.Of<ICacheItemType>((m, a) => null), null,
            Fake.Of<IInnovatorContext>((m, a) => "CloseWorkflow"), null, null, Fake.Of<ILifecycle>((m, a) => null), null, null, null, null,
            new WorkflowProcess(Rows(processColumns, process)), null,
            Fake.Of<ISoapActionNameTransformer>((m, a) => { transformed.Add((string)a![0]!); return a[0]; }));

        // The process's only step is its end: activating it closes the process, whose answer
        // names the request's action.
        validation.Activities.Single().Activate();

        // Exactly one action name passes through, the one that closes the process.
        Assert.Equal(new[] { "CloseWorkflow" }, transformed);
    }
}
