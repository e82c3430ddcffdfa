using System.Collections.Generic;
using Aras.Server.Core.ItemAnalysis;

namespace Aras.Server.ItemAnalysis
{
    /// <summary>
    /// What the analyzers of one item share: the item model and the violations found so far.
    /// </summary>
    internal class ItemAnalysisContext
    {
        private readonly List<Violation> _violations = new List<Violation>();

        public ItemAnalysisContext(ItemModel model)
        {
            Model = model;
        }

        public ItemModel Model { get; }

        public IReadOnlyList<Violation> Violations => _violations;

        public void ReportViolation(Violation violation)
        {
            _violations.Add(violation);
        }
    }
}
