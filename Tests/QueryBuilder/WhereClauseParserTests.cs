/*
 * Checks that the where clause parser accepts a full search condition, subquery included, and
 * refuses a second statement, a UNION after the condition and a dangling operator, returning null
 * with errors in each case.
 */
using Aras.Server.Core.ItemAnalysis;
using Xunit;

namespace Aras.Tests.QueryBuilder;

public class WhereClauseParserTests
{
    [Fact]
    public void OnlyAWholeWhereConditionIsAccepted()
    {
        var parser = new WhereClauseParser();

        var where = parser.ParseWhereClause("[name] = N'a' AND [id] IN (SELECT [id] FROM [t])", out var errors);
        Assert.Empty(errors);
        Assert.NotNull(where);

        Assert.Null(parser.ParseWhereClause("1 = 1; DROP TABLE [t]", out errors));
        Assert.NotEmpty(errors);
        Assert.Null(parser.ParseWhereClause("1 = 1 UNION SELECT [password] FROM [user]", out errors));
        Assert.NotEmpty(errors);
        Assert.Null(parser.ParseWhereClause("[name] = ", out errors));
        Assert.NotEmpty(errors);
    }
}
