namespace Aras.Server.ItemAnalysis
{
    /// <summary>
    /// Checks one item of a request and reports what it finds through the context.
    /// </summary>
    internal interface IItemAnalyzer
    {
        void Analyze(ItemAnalysisContext itemAnalysisContext);
    }
}
