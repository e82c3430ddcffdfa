/*
 * Analyzes one item given as an XmlElement and returns nothing.
 */
using System.Xml;

namespace Aras.Server.Core.ItemAnalysis
{
    internal interface IItemAnalysisService
    {
        void AnalyzeItem(XmlElement item);
    }
}
