/*
 * Base for wrappers over XML nodes. Construction needs both a factory and a node, gives the
 * wrapper a fresh GUID Id, and looks up its schema type from the node name. Children are held in a
 * list exposed directly as Childs, and can be walked depth-first or cloned by deep-copying the XML
 * and re-parsing it.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.TDF.Base
{
    public abstract class DocumentSchemaNode {
        #region Properties
        public string Id { get; protected set; }
        public string NodeName { get; protected set; }
        public SchemaNodeDataTypes SchemaType { get; protected set; }
		protected SchemaElementFactoryBase Factory { get; set; }
        protected IList<DocumentSchemaNode> ChildElements { get; set; }
		public IList<DocumentSchemaNode> Childs => ChildElements;
		public XmlNode Origin { get; protected set; }
        public virtual DocumentSchemaElement Parent { get; set; }

        #endregion

        #region Constructors
        protected DocumentSchemaNode(SchemaElementFactoryBase factory, XmlNode originNode) {
            
            if (factory != null && originNode != null) {
                Id = DocumentationUtilities.NewGuid();
                Factory = factory;
                Origin = originNode;
                NodeName = originNode.Name;
                SchemaType = factory.GetElementTypeByNodeName(NodeName);
                ChildElements = new List<DocumentSchemaNode>();
            }
            else {
                // A missing factory or node throws ArgumentNullException.
                throw new System.ArgumentNullException(factory == null ? "factroy" : "originNode", "One of the mandatory DocumentNode construction arguments was missed.");
            }
        }
        #endregion

        #region Methods
        
        public DocumentSchemaNode Clone() {
            XmlNode clonedOrigin = Origin.CloneNode(true);
            // The XML is deep-copied before parsing, so edits made through the copy do not reach
            // this node's XML.
            return Factory.ParseElement(clonedOrigin);
        }

        public IEnumerable<DocumentSchemaNode> GetAllChildren() {
            return GetAllChildrenRecursive();
        }

        private IEnumerable<DocumentSchemaNode> GetAllChildrenRecursive() {
            // Pre-order and lazy: A with children B (which holds C) and D yields B, C, D as the
            // caller enumerates.
            foreach (var childElement in ChildElements) {
                yield return childElement;
                foreach (var subChildElement in childElement.GetAllChildrenRecursive())
                    yield return subChildElement;
            }
        }
        #endregion
    }
}
