using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Aras.Server.Core.ItemAnalysis
{
    /// <summary>
    /// Parses a where condition as T-SQL by placing it after "SELECT 1 WHERE ". The condition must
    /// make up the whole WHERE clause: anything after it (another clause, a UNION, a second
    /// statement) is reported as an error.
    /// </summary>
    internal class WhereClauseParser
    {
        private const string StatementPrefix = "SELECT 1 WHERE ";

        /// <summary>
        /// Returns the parsed WHERE clause, or null with the errors when the condition is not one.
        /// </summary>
        public WhereClause ParseWhereClause(string whereClause, out IList<ParseError> errors)
        {
            var parser = new TSql160Parser(false);
            TSqlFragment fragment;
            using (var reader = new StringReader(StatementPrefix + whereClause))
            {
                fragment = parser.Parse(reader, out errors);
            }

            if (errors.Count > 0)
            {
                return null;
            }

            var statements = ((TSqlScript)fragment).Batches.SelectMany(batch => batch.Statements).ToList();
            var where = statements.Count == 1 && statements[0] is SelectStatement select && select.Into == null
                && select.QueryExpression is QuerySpecification specification
                ? specification.WhereClause
                : null;

            if (where == null || where.LastTokenIndex != LastSignificantTokenIndex(fragment.ScriptTokenStream))
            {
                var token = where == null ? null : fragment.ScriptTokenStream[where.LastTokenIndex];
                errors = new List<ParseError>
                {
                    new ParseError(0, token?.Offset ?? 0, token?.Line ?? 1, token?.Column ?? 1, "The condition must be one WHERE clause condition and nothing else.")
                };
                return null;
            }

            return where;
        }

        private static int LastSignificantTokenIndex(IList<TSqlParserToken> tokens)
        {
            for (var i = tokens.Count - 1; i >= 0; i--)
            {
                switch (tokens[i].TokenType)
                {
                    case TSqlTokenType.EndOfFile:
                    case TSqlTokenType.WhiteSpace:
                    case TSqlTokenType.MultilineComment:
                    case TSqlTokenType.SingleLineComment:
                        continue;
                    default:
                        return i;
                }
            }

            return -1;
        }
    }
}
