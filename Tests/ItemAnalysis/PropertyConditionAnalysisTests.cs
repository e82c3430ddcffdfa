/*
 * Checks that a BETWEEN condition is analysed by the tokens its own property allows. The Between
 * subclass parses the condition inside a SELECT statement and passes the WHERE clause, with a
 * property of the given data type, to the protected FindNotAllowedTokens. One analyzer instance
 * checks the item property first and then the string property, so a result carried over from one
 * check to the next would show.
 */
using Aras.Server.Core;
using Aras.Server.Core.ItemAnalysis.Analyzers;
using Aras.Server.Core.ItemAnalysis;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace Aras.Tests.ItemAnalysis;

public class PropertyConditionAnalysisTests
{
    private sealed class Between : PropertyConditionBetweenAttributeClauseAnalyzer
    {
        public IEnumerable<TSqlParserToken> NotAllowed(string condition, InnovatorDataType dataType)
        {
            // The condition is wrapped in a SELECT so the parser sees a whole statement; parse
            // errors are discarded.
            var script = (TSqlScript)new TSql100Parser(false).Parse(new StringReader("SELECT * FROM [USER] WHERE " + condition), out _);
            // Walks from the first statement of the first batch to its WHERE clause.
            var where = ((QuerySpecification)((SelectStatement)script.Batches[0].Statements[0]).QueryExpression).WhereClause;
            return FindNotAllowedTokens(where, new PropertyDatabaseModel("x", false, dataType));
        }
    }

    /// <summary>
    /// A minus sign is allowed for an item property and not for a string one, whichever is
    /// checked first.
    /// </summary>
    [Fact]
    public void EachBetweenConditionIsCheckedByTheTokensOfItsOwnProperty()
    {
        var analyzer = new Between();

        var forItem = analyzer.NotAllowed("x between -1 and 1", InnovatorDataType.item_);
        // The same condition on the same analyzer, now for a string property, after the item
        // property check.
        var forString = analyzer.NotAllowed("x between -1 and 1", InnovatorDataType.string_);

        Assert.Equal("-", Assert.Single(forString).Text);
        Assert.Empty(forItem);
    }
}
