/*
 * Checks the text of between property conditions before it is used in SQL. Analyze skips empty
 * text and text that already parses as a date range. Otherwise it builds a SELECT with a between
 * clause on the property's column and parses it with the ScriptDom parser. A syntax error is
 * reported as a violation, and a clean parse goes to the base class's AnalyzeConditionAttribute.
 * FindNotAllowedTokens supplies that analysis with the tokens that fall outside an allowed set.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aras.Server.ItemAnalysis;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Aras.Server.Core.ItemAnalysis.Analyzers
{
    /// <summary>
    /// between
    /// type="Date|Integer-2147483648-2147483647"
    /// </summary>
    internal class PropertyConditionBetweenAttributeClauseAnalyzer : PropertyConditionAttributeClauseAnalyzer
    {
        protected override string Category
        {
            get
            {
                return "ConditionBetweenProperty";
            }
        }

        public PropertyConditionBetweenAttributeClauseAnalyzer()
        {
            Condition = "between";
        }

        public override void Analyze(ItemAnalysisContext itemAnalysisContext)
        {
            IEnumerable<PropertyConditionModel> itemPropertiesWithConditions =
                ExtractPropertyConditionAttributeFromItem(itemAnalysisContext);
            if (!itemPropertiesWithConditions.Any())
            {
                return;
            }

            foreach (PropertyConditionModel itemProperty in itemPropertiesWithConditions)
            {
                // A pair of dates joined by " and " is accepted by the date parser and is not
                // analyzed further; only other non-empty text is parsed.
                if (!string.IsNullOrEmpty(itemProperty.Node.InnerText)
                    && !DatePropertyInfoSqlQueryBuilder.TryGetValidateParsedDateValues(itemProperty.Node.InnerText, " and ", null, false, out _))
                {
                    WhereClause whereClause = TryParseConditionBetweenClause(itemProperty, itemAnalysisContext, out IList<ParseError> errorList);
                    // The parse returns null when it finds errors, so this check keeps a null
                    // clause from reaching the analysis.
                    if (!errorList.Any())
                    {
                        AnalyzeConditionAttribute(whereClause, itemAnalysisContext, itemProperty);
                    }
                }
            }
        }

        protected override IEnumerable<TSqlParserToken> FindNotAllowedTokens(WhereClause whereClause, PropertyDatabaseModel propertyModel)
        {
            BooleanExpression betweenWrapper = whereClause.SearchCondition;
            // Tokens are taken from the search condition's first token onward, so the SELECT
            // prefix is not checked.
            IEnumerable<TSqlParserToken> betweenTokens = betweenWrapper.ScriptTokenStream
                .Skip(betweenWrapper.FirstTokenIndex)
                .Take(betweenWrapper.LastTokenIndex - whereClause.FirstTokenIndex + 1);

            // A minus sign is allowed only for ID, item and file properties. Each call works on its
            // own copy of the shared set, so one call's Minus never reaches another.
            var allowedTokenTypes = new HashSet<TSqlTokenType>(AllowedTokenTypes);
            // Only an item_ data type adds Minus to the copy, so the text "-5 and 5" on another
            // type yields its Minus token as not allowed.
            if (propertyModel.DataType.HasValue && (propertyModel.DataType == InnovatorDataType.item_ ||
                                 propertyModel.DataType == InnovatorDataType.item_ ||
                                 propertyModel.DataType == InnovatorDataType.item_))
            {
                allowedTokenTypes.Add(TSqlTokenType.Minus);
            }
            else
            {
                allowedTokenTypes.Remove(TSqlTokenType.Minus);
            }
            // Every token whose type is missing from the set is returned. An empty result means
            // the clause uses only literals, identifiers, parentheses, whitespace and the between,
            // and or not keywords.
            return betweenTokens.Where(t => !allowedTokenTypes.Contains(t.TokenType));
        }

        private WhereClause TryParseConditionBetweenClause(PropertyConditionModel itemProperty, ItemAnalysisContext itemAnalysisContext, out IList<ParseError> errors)
        {
            TSqlFragment fragment;
            // With column cost, condition between and text "1 and 5", the parsed string is the
            // prefix followed by "cost between 1 and 5". Forbidden characters in the column name
            // are replaced first.
            using (var stringReader = new StringReader(SqlCommandPrefix + ReplaceForbiddenCharacters(itemProperty.PropertyModel.ColumnName) + " " + itemProperty.Condition + " " + itemProperty.Node.InnerText))
            {
                fragment = Parser.Parse(stringReader, out errors);
                if (errors.Any())
                {
                    Violation violation = new Violation("SqlSyntaxError", ComposeViolationMessage(errors), new ViolationLocation(itemProperty.Node));
                    itemAnalysisContext.ReportViolation(violation);
                    return null;
                }
            }

            // Reached only after an error-free parse; the cast chain relies on the prefix yielding
            // a SELECT with a query specification.
            return (((fragment as TSqlScript).Batches[0].Statements[0] as SelectStatement).QueryExpression as QuerySpecification).WhereClause;
        }

        private static readonly HashSet<TSqlTokenType> AllowedTokenTypes = new HashSet<TSqlTokenType>
        {
            TSqlTokenType.None,
            TSqlTokenType.EndOfFile,
            TSqlTokenType.And,
            TSqlTokenType.Between,
            TSqlTokenType.Not,
            TSqlTokenType.LeftParenthesis,
            TSqlTokenType.RightParenthesis,
            TSqlTokenType.Integer,
            TSqlTokenType.Numeric,
            TSqlTokenType.HexLiteral,
            TSqlTokenType.AsciiStringLiteral,
            TSqlTokenType.UnicodeStringLiteral,
            TSqlTokenType.Identifier,
            TSqlTokenType.WhiteSpace
        };
    }
}
