/*
 * Checks SQL condition text before it is placed in a query and wraps accepted text in braces with
 * a trailing marker comment. Each public method parses its input through WhereClauseParser. Any
 * parse error or single-line comment is rejected by throwing an InvalidWhereClauseException built
 * from the error lookup. Otherwise the original text is returned wrapped. An IN list is checked by
 * embedding it in "1 IN (...)", so it must parse as a complete list.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.ItemAnalysis;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Veracode.Attributes;

namespace Aras.Server.Core.ItemAnalysis
{
    internal class WhereClauseValidator : IWhereClauseValidator
    {
        private readonly WhereClauseParser _whereClauseParser;
        private readonly IErrorLookup _errorLookup;

        public WhereClauseValidator(IErrorLookup errorLookup)
        {
            _errorLookup = errorLookup;
            _whereClauseParser = new WhereClauseParser();
        }

        [SqlQueryCleanser("In general, we have two cases of SQL Conditions injections. The first case is SQL Condition comes from\r\n" +
            "a client side (e.g. 'where' attribute or AML condition='between', etc. constructions) and validated by Item Analysis functionality.\r\n" +
            "The second case is SQL Condition is created by a server-side code with a User Input. I.e. developer of the server-side code is responsible\r\n" +
            "for escaping of the User Input through IOM API, Aras.Server.Core.InnovatorSQLServerDatabase.QuoteValue/QuoteName method, etc. approaches.")]
        public string ValidateAndEscapeWhereClause(string whereClause)
        {
            // Validation throws on rejection, so the wrap is reached only for text that parsed
            // cleanly or is empty.
            ValidateClause(whereClause);
            return WrapWithBracesBySecurityEnhancement(whereClause);
        }

        [SqlQueryCleanser("In general, we have two cases of SQL Conditions injections. The first case is SQL Condition comes from\r\n" +
            "a client side (e.g. AML condition='in') and validated by Item Analysis functionality.\r\n" +
            "The second case is SQL Condition is created by a server-side code with a User Input. I.e. developer of the server-side code is responsible\r\n" +
            "for escaping of the User Input through IOM API, Aras.Server.Core.InnovatorSQLServerDatabase.QuoteValue/QuoteName method, etc. approaches.")]
        public string ValidateAndEscapeInCondition(string inCondition)
        {
            // The condition command could contain a dangerous code which closes the statement and mix injections in
            // so it should be wring up with statements which close outer braces
            FormattableString validationQuery = $"1 IN ({inCondition})";
            // Example: "'a','b'" is checked as "1 IN ('a','b')", but the return value wraps only
            // "'a','b'". An empty list becomes "1 IN ()" and is still parsed.
            ValidateClause(FormattableString.Invariant(validationQuery));

            return WrapWithBracesBySecurityEnhancement(inCondition);
        }

        private void ValidateClause(string sqlStatement)
        {
            if (string.IsNullOrEmpty(sqlStatement))
            {
                return; // an empty where clause allowed
            }

            WhereClause whereClause = ValidateSqlStatementByBraces(sqlStatement);
            ValidateSqlStatementBySingleLineComment(whereClause);
        }

        private WhereClause ValidateSqlStatementByBraces(string sqlStatement)
        {

            IList<ParseError> errors;
            WhereClause whereClause = _whereClauseParser.ParseWhereClause(sqlStatement, out errors);

            // Any error at all rejects the clause. The message gives the clause followed by every
            // parser error, each on its own line.
            if (errors.Any())
            {
                Exception innerException = new InvalidOperationException(CombineValidationErrorMessage(sqlStatement, errors));
                throw ServerExceptionFactory.Create(_errorLookup, typeof(InvalidWhereClauseException), null, innerException, null);
            }

            return whereClause;
        }

        private static string CombineValidationErrorMessage(string whereClause, IList<ParseError> errors)
        {
            StringBuilder errorString = new StringBuilder(FormattableString.Invariant($"Error on parsing where statement: \"{whereClause}\""));
            foreach (ParseError parseError in errors)
            {
                errorString.AppendWindowsLine();
                errorString.Append(parseError.Message);
            }

            return errorString.ToString();
        }

        private void ValidateSqlStatementBySingleLineComment(WhereClause parsedWhereClause)
        {
            // Checked on the token stream rather than the raw text, so "--" inside a string
            // literal does not count. A line comment would run past the end of the text and hide
            // the closing brace and marker that WrapWithBracesBySecurityEnhancement appends on the
            // same line.
            if (parsedWhereClause.ScriptTokenStream.Any(x => x.TokenType == TSqlTokenType.SingleLineComment))
            {
                Exception e = new InvalidOperationException("Usage of single line comment in where statement is forbidden.");
                throw ServerExceptionFactory.Create(_errorLookup, typeof(InvalidWhereClauseException), null, e, null);
            }
        }

        private static string WrapWithBracesBySecurityEnhancement(string sqlExpression) 
            => $" ( {sqlExpression} ) /*WhereClauseHelper marker*/ ";
    }

}
