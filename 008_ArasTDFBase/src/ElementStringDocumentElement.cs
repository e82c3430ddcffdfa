/*
 * Emphasis node that wraps one schema element. After parsing, it turns its first XML child into
 * Element; assigning Element swaps the old child's XML for the new one's and parents the new
 * element to this node.
 */
using System.Xml;

namespace Aras.TDF.Base
{
	public class ElementStringDocumentElement: BaseEmph {

		#region Properties
		
		public override EmphTypes EmphType => EmphTypes.Element;

		private DocumentSchemaElement _element;
		public DocumentSchemaElement Element {
			get => _element;
			set {
				var currentElement = _element;
				if(currentElement != null) {
					Origin.RemoveChild(currentElement.Origin);
				}
				_element = value;
				if(value != null) {
					Origin.AppendChild(value.Origin);
					value.Parent = this;
				}
			}
		}
		#endregion
		
		public ElementStringDocumentElement(SchemaElementFactoryBase factory, XmlNode nodeOrigin) :
			base(factory, nodeOrigin) {}

		protected override void AfterParse() {
			base.AfterParse();
			ParseElement();
		}

		protected void ParseElement() {
			// Nothing is assigned when the first child does not parse to an element.
			if (Factory.ParseElement(Origin.FirstChild) is DocumentSchemaElement childElement) {
				Element = childElement;
				Element.Parent = this;
			}
		}
	}
}
