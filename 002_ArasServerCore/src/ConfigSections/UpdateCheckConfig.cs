/*
 * Builds IntervalConfig from the BehaviorTypeName attribute of the node's Interval child, so
 * IntervalConfig is never null. A null node or a missing attribute gives an empty type name.
 */
using System.Xml;

namespace Aras.Server.Core.ConfigSections
{
    internal class UpdateCheckConfig
    {
        internal UpdateCheckConfig(XmlNode configNode)
        {
            var typeName = string.Empty;

            XmlNode xnIntervalNode;
            if ((xnIntervalNode = configNode?.SelectSingleNode("Interval/@BehaviorTypeName")) != null)
            {
                typeName = xnIntervalNode.InnerText;
            }

            IntervalConfig = new IntervalConfig(typeName);
        }

        internal IntervalConfig IntervalConfig { get; }
    }
}
