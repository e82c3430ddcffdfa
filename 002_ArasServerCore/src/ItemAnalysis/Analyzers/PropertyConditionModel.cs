/*
 * Holds a property's database model, its condition string and the XML node with the condition
 * text. The condition analyzers parse that text and report violations against the node.
 */
using System.Xml;
using Aras.Server.ItemAnalysis;

namespace Aras.Server.Core.ItemAnalysis.Analyzers
{
    internal class PropertyConditionModel
    {
        public PropertyDatabaseModel PropertyModel { get; }
        public string Condition { get; }
        public XmlNode Node { get; }

        public PropertyConditionModel(PropertyDatabaseModel propertyModel, string condition, XmlNode node)
        {
            PropertyModel = propertyModel;
            Condition = condition;
            Node = node;
        }
    }
}
