using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Aras.Server.ItemAnalysis
{
    /// <summary>
    /// Parses the text of an AML where condition as the WHERE clause of a single SELECT statement.
    /// </summary>
    internal class WhereClauseParser
    {
        private const string SqlCommandPrefix = @"SELECT * FROM [USER] WHERE (";
        private const string SqlCommandSuffix = @")";

        /// <summary>
        /// The text is parsed inside parentheses, so text that closes them, or that ends the
        /// statement and starts another one, does not give one SELECT with a WHERE clause and is
        /// reported as an error. On any error the result is null.
        /// </summary>
        public WhereClause ParseWhereClause(string whereClause, out IList<ParseError> errors)
        {
            TSqlParser parser = new TSql100Parser(false);
            TSqlFragment fragment;
            using (var reader = new StringReader(SqlCommandPrefix + whereClause + SqlCommandSuffix))
            {
                fragment = parser.Parse(reader, out errors);
            }

            if (errors.Count > 0)
            {
                return null;
            }

            var script = fragment as TSqlScript;
            if (script == null || script.Batches.Count != 1 || script.Batches[0].Statements.Count != 1
                || !(script.Batches[0].Statements[0] is SelectStatement selectStatement)
                || !(selectStatement.QueryExpression is QuerySpecification querySpecification)
                || querySpecification.WhereClause == null)
            {
                errors = new List<ParseError> { new ParseError(0, 0, 1, 1, "The where condition must be a single search condition.") };
                return null;
            }

            // The clause carries the token stream of the whole statement.
            return querySpecification.WhereClause;
        }
    }
}
