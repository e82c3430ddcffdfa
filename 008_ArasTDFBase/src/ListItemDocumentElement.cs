/*
 * A list item that keeps its List and Index in step with its place in the element tree. Each time
 * Parent is set, it finds the nearest ancestor flagged as a list. If that ancestor differs from
 * the current List, the item unregisters from the old list and registers with the new one, which
 * assigns its Index.
 */
using System;
using System.Xml;

namespace Aras.TDF.Base
{
    public class ListItemDocumentElement : DocumentSchemaElement
    {
        #region Properties

        public ListDocumentElement List { get; set; }
        public int Index { get; set; }

        #endregion

        #region Constructors

        public ListItemDocumentElement(SchemaElementFactoryBase factory, XmlNode elementOrigin)
            : base(factory, elementOrigin)
        {}

        #endregion

        #region Overridee Members

        public override DocumentSchemaElement Parent
        {
            get { return base.Parent; }
            set
            {
                base.Parent = value;
                var newParent = FindOwner();
                // An unchanged owner causes no re-registration, so Index is kept.
                if (newParent != List)
                {
                    List?.UnregisterItem(this);
                    List = newParent;
                    newParent?.RegisterItem(this);
                }
            }
        }

        #endregion

        #region Methods

        private ListDocumentElement FindOwner()
        {
            DocumentSchemaElement parent = Parent;
            // Walks past ancestors that are not lists, so an item nested inside other elements
            // still finds its list. Returns null when no ancestor is flagged, or when the flagged
            // one is not a ListDocumentElement.
            while (parent != null && !parent.SchemaType.HasFlag(SchemaNodeDataTypes.List))
            {
                parent = parent.Parent;
            }
            return parent as ListDocumentElement;
        }

        #endregion
    }
}
