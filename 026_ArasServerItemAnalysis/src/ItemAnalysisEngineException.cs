using System;

namespace Aras.Server.ItemAnalysis
{
    /// <summary>
    /// An analyzer failed (not: found a violation) while checking an item.
    /// </summary>
    internal class ItemAnalysisEngineException : Exception
    {
        public ItemAnalysisEngineException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
