/*
 * Supplies the analyzers for SQL fragments in items, creating fresh instances of the five shown on
 * each GetAnalyzers call so no analyzer state is shared between calls.
 */
using Aras.Server.ItemAnalysis;
using Aras.Server.ItemAnalysis.Analyzers;
using System.Collections.Generic;


namespace Aras.Server.Core.ItemAnalysis
{
    internal class SqlInItemAnalyzersProvider : IAnalyzersProvider
    {
        public IReadOnlyCollection<IItemAnalyzer> GetAnalyzers()
        {
            // The list is returned in the order written here.
            return new List<IItemAnalyzer>()
            {
                new DeprecateSubSelectInWhereClauseAnalyzer(),
                new ColumnsInWhereMatchItemPropertiesAnalyzer(),
                new CallFunctionInWhereAnalyzer(),
                new Analyzers.PropertyConditionInAttributeClauseAnalyzer(),
                new Analyzers.PropertyConditionBetweenAttributeClauseAnalyzer(),
            };
        }
    }
}
