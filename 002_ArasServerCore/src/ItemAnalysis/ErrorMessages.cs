/*
 * Holds one constant message text for item analysis engine errors.
 */
namespace Aras.Server.Core.ItemAnalysis
{
    internal static class ErrorMessages
    {
        public const string ItemAnalysisEngineError = "An error has occurred during analyze Item.";
    }
}
