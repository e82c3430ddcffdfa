/*
 * Checks the text of in property conditions. Analyze skips empty text, text the date parser
 * accepts as a comma-separated list, and text whose comma-split parts form a standard id list. Any
 * other text is wrapped in parentheses after the column name and the in keyword, then parsed with
 * the ScriptDom parser. A parse error is reported as a SqlSyntaxError violation; otherwise the
 * text goes to the base analysis, whose token check here compares the clause against a fixed
 * allowed set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aras.Server.ItemAnalysis;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Aras.Server.Core.ItemAnalysis.Analyzers
{
    /// <summary>
    /// in
    /// type="Integer-2147483648-2147483647|IdList|GuidList"
    /// </summary>
    internal class PropertyConditionInAttributeClauseAnalyzer : PropertyConditionAttributeClauseAnalyzer
    {
        protected override string Category
        {
            get
            {
                return "ConditionInProperty";
            }
        }

        public PropertyConditionInAttributeClauseAnalyzer()
        {
            Condition = "in";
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
                if (!string.IsNullOrEmpty(itemProperty.Node.InnerText)
                    && !DatePropertyInfoSqlQueryBuilder.TryGetValidateParsedDateValues(itemProperty.Node.InnerText, ",", null, false, out _)
                    && !GuidModuleInternal.IsIdListStandard(itemProperty.Node.InnerText.Split(',')))
                {
                    WhereClause whereClause = TryParseConditionInClause(itemProperty, itemAnalysisContext, out IList<ParseError> errorList);
                    if (!errorList.Any())
                    {
                        AnalyzeConditionAttribute(whereClause, itemAnalysisContext, itemProperty);
                    }
                }
            }
        }

        protected override IEnumerable<TSqlParserToken> FindNotAllowedTokens(WhereClause whereClause, PropertyDatabaseModel propertyModel)
        {
            BooleanExpression inWrapper = whereClause.SearchCondition;
            // Tokens from the search condition's first token onward are compared with the shared
            // set directly, and that set is never changed here.
            IEnumerable<TSqlParserToken> inTokens = inWrapper.ScriptTokenStream
                .Skip(inWrapper.FirstTokenIndex)
                .Take(inWrapper.LastTokenIndex - whereClause.FirstTokenIndex + 1);
            // No data type allows a Minus token, so the text "-1,2" yields its Minus token as not
            // allowed.
            return inTokens.Where(t => !AllowedTokenTypes.Contains(t.TokenType));
        }

        private WhereClause TryParseConditionInClause(PropertyConditionModel itemProperty, ItemAnalysisContext itemAnalysisContext, out IList<ParseError> errors)
        {
            TSqlFragment fragment;
            // With column cost and text "1,2", the parsed string is the prefix followed by "cost
            // in (1,2)". Because the parentheses are added here, the stored text holds only the
            // list items.
            using (var stringReader = new StringReader(SqlCommandPrefix + ReplaceForbiddenCharacters(itemProperty.PropertyModel.ColumnName) + " " + itemProperty.Condition + " (" + itemProperty.Node.InnerText + ")"))
            {
                fragment = Parser.Parse(stringReader, out errors);
                if (errors.Any())
                {
                    Violation violation = new Violation("SqlSyntaxError", ComposeViolationMessage(errors), new ViolationLocation(itemProperty.Node));
                    itemAnalysisContext.ReportViolation(violation);
                    return null;
                }
            }

            // Reached only after an error-free parse; it relies on the prefix yielding a SELECT
            // with a where clause.
            return (((fragment as TSqlScript).Batches[0].Statements[0] as SelectStatement).QueryExpression as QuerySpecification).WhereClause;
        }

        /// <summary>
        /// Comma is allowed for list items, and Between and And are absent, unlike the between
        /// analyzer's set.
        /// </summary>
        private static readonly HashSet<TSqlTokenType> AllowedTokenTypes = new HashSet<TSqlTokenType>
        {
            TSqlTokenType.None,
            TSqlTokenType.EndOfFile,
            TSqlTokenType.In,
            TSqlTokenType.Not,
            TSqlTokenType.LeftParenthesis,
            TSqlTokenType.RightParenthesis,
            TSqlTokenType.Comma,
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
