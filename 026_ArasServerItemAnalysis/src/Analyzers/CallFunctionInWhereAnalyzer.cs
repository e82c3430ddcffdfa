using System.Globalization;
using System.Linq;
using Aras.Server.Core.ItemAnalysis;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Aras.Server.ItemAnalysis.Analyzers
{
    /// <summary>
    /// A where attribute may call built-in functions only: a call through a schema or object
    /// (a database function) is refused.
    /// </summary>
    internal class CallFunctionInWhereAnalyzer : WhereAttributeAnalyzer
    {
        protected override string Category => "CallFunctionInWhere";

        protected override string FindViolation(WhereClause whereClause, ItemModel model)
        {
            FunctionCall call = Find<FunctionCall>(whereClause).FirstOrDefault(functionCall => functionCall.CallTarget != null);
            return call == null
                ? null
                : string.Format(CultureInfo.InvariantCulture, "Call of function \"{0}\" in where clause is forbidden.", call.FunctionName.Value);
        }
    }
}
