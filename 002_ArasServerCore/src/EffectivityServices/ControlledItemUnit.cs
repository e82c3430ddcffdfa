/*
 * Wraps a controlled item's XML node together with its regulator expression nodes and a set of
 * child units. Equality and hashing depend only on the item's id text read from that node. Because
 * SubUnits is a HashSet of this same type, two units whose nodes carry the same id count as one
 * entry, whatever their regulator expressions are.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.EffectivityServices
{
    internal class ControlledItemUnit : IEquatable<ControlledItemUnit>
    {
        private string _controlledItemId;

        internal XmlNode ControlledItemNode { get; }

        internal string ControlledItemId
        {
            get
            {
                if (!string.IsNullOrEmpty(_controlledItemId))
                {
                    return _controlledItemId;
                }

                // The id is read once and cached. A null or empty id is looked up again on every
                // access. If the lookup yields null, Equals and GetHashCode throw on the null
                // string.
                return _controlledItemId = BaseXml.GetNodeElement(ControlledItemNode, "id");
            }
        }

        internal HashSet<ControlledItemUnit> SubUnits { get; }

        internal IEnumerable<XmlNode> RegulatorExpressionNodes { get; }

        internal ControlledItemUnit(XmlNode controlledItemNode, IEnumerable<XmlNode> regulatorExpressionNodes)
        {
            ControlledItemNode = controlledItemNode ?? throw new ArgumentNullException(nameof(controlledItemNode));
            RegulatorExpressionNodes = regulatorExpressionNodes ?? throw new ArgumentNullException(nameof(regulatorExpressionNodes));

            SubUnits = new HashSet<ControlledItemUnit>();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ControlledItemUnit);
        }

        public bool Equals(ControlledItemUnit other)
        {
            if (other == null)
            {
                return false;
            }

            return ControlledItemId.Equals(other.ControlledItemId, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return ControlledItemId.GetHashCode();
        }
    }
}
