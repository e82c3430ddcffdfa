using System.Collections.Generic;

namespace Aras.Server.ItemAnalysis
{
    /// <summary>
    /// Supplies the analyzers an item is checked with.
    /// </summary>
    internal interface IAnalyzersProvider
    {
        IReadOnlyCollection<IItemAnalyzer> GetAnalyzers();
    }
}
