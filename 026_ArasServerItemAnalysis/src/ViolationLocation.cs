using System.Xml;

namespace Aras.Server.ItemAnalysis
{
    /// <summary>
    /// The XML node (element or attribute) that holds an incorrect value.
    /// </summary>
    internal class ViolationLocation
    {
        public ViolationLocation(XmlNode node)
        {
            Node = node;
        }

        public XmlNode Node { get; }

        /// <summary>
        /// Returns the incorrect value itself: the text of the node.
        /// </summary>
        public override string ToString()
        {
            return Node?.InnerText ?? string.Empty;
        }
    }
}
