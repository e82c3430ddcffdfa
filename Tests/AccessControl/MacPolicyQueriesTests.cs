/*
 * Checks two access-control queries against stubbed inputs. The first part wraps a stub query by
 * state in SqlFindActiveMacPoliciesWithDiscoverAndGetConditionsQuery and checks which policies it
 * keeps, with and without an item type id. The second part lets DerivedRelationshipInfoQuery build
 * its SQL command through a recording database. No server is there, so sending fails, and the test
 * then inspects the parameter the command was given.
 */
using System.Data;
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Xunit;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.AccessControl;

/// <summary>
/// The active policies that enterprise search and fetch permissions evaluate for an item type.
/// </summary>
public class MacPolicyQueriesTests
{
    /// <summary>
    /// Returns the given policies only when asked for the state "Active" and an empty collection
    /// for any other state, so a query asking for another state would see no policies.
    /// </summary>
    private sealed class ByState(params MacPolicy[] policies) : IQuery<FindMacPoliciesByStateContext, IReadOnlyCollection<MacPolicy>>
    {
        public IReadOnlyCollection<MacPolicy> Ask(FindMacPoliciesByStateContext context) =>
            context.State == "Active" ? policies : [];
    }

    /// <summary>
    /// A non-empty condition whose XML is always true, used as each policy's fourth argument and as
    /// a present discover condition.
    /// </summary>
    private static readonly MacCondition Condition = new("1", "2", "c", string.Empty, "<condition><true/></condition>");

    /// <summary>
    /// Only the discover condition varies between policies, and each item type id fills all three
    /// fields of its ItemTypeInfo, so policies differ just in id, discover condition and item
    /// types.
    /// </summary>
    private static MacPolicy Policy(string id, MacCondition discover, params string[] itemTypeIds) =>
        new(id, id, string.Empty, Condition, MacCondition.Empty, MacCondition.Empty, discover, MacCondition.Empty,
            itemTypeIds.Select(i => new ItemTypeInfo(i, i, i)).ToList(), []);

    [Fact]
    public void ActivePoliciesWithDiscoverAndGetAreTakenForTheItemTypeTheyApplyTo()
    {
        // C applies to A's item type but has an empty discover condition, which is what separates
        // it from A.
        var query = new SqlFindActiveMacPoliciesWithDiscoverAndGetConditionsQuery(new ByState(
            Policy("A", Condition, "4F1AC04A2B484F3ABA4E20DB63808A88"),
            Policy("B", Condition, "B88C14B99EF449828C5D926E39EE8B89"),
            Policy("C", MacCondition.Empty, "4F1AC04A2B484F3ABA4E20DB63808A88")));

        // The lower-case id is expected to match A's upper-case item type id; B belongs to another
        // type and C lacks a discover condition.
        Assert.Equal(["A"], query.Ask(new FindActiveMacPoliciesWithDiscoverAndGetConditionsContext("4f1ac04a2b484f3aba4e20db63808a88")).Select(p => p.Id));
        // Without an item type id, both policies that have a discover condition come back and C is
        // still left out.
        Assert.Equal(["A", "B"], query.Ask(new FindActiveMacPoliciesWithDiscoverAndGetConditionsContext()).Select(p => p.Id));
    }

    /// <summary>
    /// Keeps the command a query sends; no database server runs here, so sending it fails.
    /// </summary>
    private sealed class Recording(XmlElement connection) : InnovatorSQLServerDatabase(connection)
    {
        /// <summary>
        /// The last command created, kept so the test can read its parameters after the send fails.
        /// </summary>
        internal InnovatorSQLServerDbCommand? Command;

        /// <summary>
        /// The base class builds the real SQL Server command; this override keeps it and returns it
        /// unchanged.
        /// </summary>
        internal override InnovatorDBCommand CreateCommand(string cmdText, CommandType commandType, InnovatorDBCommandParameterCollection cmdParams) =>
            Command = (InnovatorSQLServerDbCommand)base.CreateCommand(cmdText, commandType, cmdParams);
    }

    [Fact]
    public void ADerivedRelationshipIsLookedUpByItsIdAsAnIdText()
    {
        var connection = new XmlDocument().CreateElement("DB-Connection");
        connection.SetAttribute("database", "InnovatorSolutions");
        connection.SetAttribute("server", "127.0.0.1");
        var database = new Recording(connection);
        // Only the InnDatabase getter is answered, and any other member of IDatabase throws.
        var query = new DerivedRelationshipInfoQuery(Fake.Of<IDatabase>((m, a) => m.Name == "get_InnDatabase" ? database : throw new NotSupportedException(m.Name)));

        // The command is created before the send fails, so it has been recorded by the time the
        // exception is thrown.
        Assert.ThrowsAny<InvalidOperationException>(() => query.Ask(new DerivedRelationshipContext("6A2F1D0E3B4C4D5E8F9A0B1C2D3E4F50")));

        // The id is expected as fixed-length Char text, with its value passed unchanged, upper
        // case included.
        var parameter = database.Command!.SqlCommand.Parameters["@derivedRelationshipId"];
        Assert.Equal(SqlDbType.Char, parameter.SqlDbType);
        Assert.Equal("6A2F1D0E3B4C4D5E8F9A0B1C2D3E4F50", parameter.Value);
    }
}
