/*
 * Builds one shared context per item and lets each analyzer from the provider add violations to it
 * in turn. It then filters the collected list through the suppressor, which sees only the full
 * list after every analyzer has run.
 */
using System.Linq;
using System;
using Aras.Server.Core.ItemAnalysis;
using Aras.Server.ItemAnalysis.Suppressions;

namespace Aras.Server.ItemAnalysis
{
    /// <summary>
    /// Runs every analyzer on an item and drops the violations the suppressor allows.
    /// </summary>
    internal class ItemAnalysisEngine
    {
        private readonly IAnalyzersProvider _analyzersProvider;
        private readonly ItemSqlViolationSuppressor _suppressor;

        public ItemAnalysisEngine(IAnalyzersProvider analyzersProvider, ItemSqlViolationSuppressor suppressor)
        {
            _analyzersProvider = analyzersProvider ?? throw new ArgumentNullException(nameof(analyzersProvider));
            _suppressor = suppressor ?? throw new ArgumentNullException(nameof(suppressor));
        }

        /// <summary>
        /// A failing analyzer stops the analysis with <see cref="ItemAnalysisEngineException"/>.
        /// </summary>
        public ItemAnalysisResult AnalyzeItem(ItemModel model)
        {
            var context = new ItemAnalysisContext(model);
            foreach (IItemAnalyzer analyzer in _analyzersProvider.GetAnalyzers())
            {
                try
                {
                    analyzer.Analyze(context);
                }
                catch (Exception e)
                {
                    // The analyzer's class name leads the message, and the violations gathered so
                    // far are dropped together with the context.
                    throw new ItemAnalysisEngineException(analyzer.GetType().Name + " failed.", e);
                }
            }

            // ToList runs the filter here, so the result holds a fixed list and the suppressor is
            // not called again later.
            return new ItemAnalysisResult(context.Violations.Where(violation => !_suppressor.IsSuppressed(model, violation)).ToList());
        }
    }
}
