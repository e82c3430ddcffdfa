using Aras.Server.Core.ItemAnalysis;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Aras.Server.ItemAnalysis.Analyzers
{
    /// <summary>
    /// A where attribute may not select from other tables: sub-selects are refused.
    /// </summary>
    internal class DeprecateSubSelectInWhereClauseAnalyzer : WhereAttributeAnalyzer
    {
        protected override string Category => "SubSelectInWhere";

        protected override string FindViolation(WhereClause whereClause, ItemModel model)
        {
            return Find<QueryExpression>(whereClause).Count > 0
                ? "Sub-select in where clause is forbidden."
                : null;
        }
    }
}
