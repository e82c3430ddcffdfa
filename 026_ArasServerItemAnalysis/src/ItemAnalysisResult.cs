using System.Collections.Generic;

namespace Aras.Server.ItemAnalysis
{
    /// <summary>
    /// The violations of an item left after suppression.
    /// </summary>
    internal class ItemAnalysisResult
    {
        public ItemAnalysisResult(IReadOnlyList<Violation> violations)
        {
            Violations = violations;
        }

        public IReadOnlyList<Violation> Violations { get; }

        public bool HasVulnerability => Violations.Count > 0;
    }
}
