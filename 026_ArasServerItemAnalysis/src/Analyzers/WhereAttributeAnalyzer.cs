using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.Server.Core.ItemAnalysis;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Aras.Server.ItemAnalysis.Analyzers
{
    /// <summary>
    /// Base for the analyzers of an item's where attribute: the attribute is parsed once per
    /// analyzer; text that does not parse is reported as a syntax error.
    /// </summary>
    internal abstract class WhereAttributeAnalyzer : IItemAnalyzer
    {
        private const string WhereAttributeName = @"where";

        protected abstract string Category { get; }

        public void Analyze(ItemAnalysisContext itemAnalysisContext)
        {
            XmlAttribute whereAttribute = itemAnalysisContext.Model.Item.Attributes[WhereAttributeName];
            if (whereAttribute == null || string.IsNullOrWhiteSpace(whereAttribute.Value))
            {
                return;
            }

            WhereClause whereClause = new WhereClauseParser().ParseWhereClause(whereAttribute.Value, out IList<ParseError> errors);
            if (errors.Any())
            {
                itemAnalysisContext.ReportViolation(new Violation("SqlSyntaxError",
                    "Parse error occurred during analyze where attribute:\r\n " + string.Join("\r\n", errors.Select(e => e.Message)),
                    new ViolationLocation(whereAttribute)));
                return;
            }

            string message = FindViolation(whereClause, itemAnalysisContext.Model);
            if (message != null)
            {
                itemAnalysisContext.ReportViolation(new Violation(Category, message, new ViolationLocation(whereAttribute)));
            }
        }

        /// <summary>
        /// Returns the message of the first violation in the clause, or null when there is none.
        /// </summary>
        protected abstract string FindViolation(WhereClause whereClause, ItemModel model);

        /// <summary>
        /// Collects the fragments of one kind in the clause.
        /// </summary>
        protected static List<T> Find<T>(WhereClause whereClause) where T : TSqlFragment
        {
            var visitor = new CollectingVisitor<T>();
            whereClause.Accept(visitor);
            return visitor.Found;
        }

        private class CollectingVisitor<T> : TSqlFragmentVisitor where T : TSqlFragment
        {
            public List<T> Found { get; } = new List<T>();

            public override void Visit(TSqlFragment fragment)
            {
                if (fragment is T found)
                {
                    Found.Add(found);
                }
            }
        }
    }
}
