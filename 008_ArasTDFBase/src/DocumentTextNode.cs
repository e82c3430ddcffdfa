/*
 * Wraps an XML text node and reads and writes its text straight through Origin.Value, with no
 * cached copy.
 */
using System.Xml;

namespace Aras.TDF.Base
{
	public class DocumentTextNode : DocumentSchemaNode {
		
		public DocumentTextNode(SchemaElementFactoryBase factory, XmlNode nodeOrigin)
			: base(factory, nodeOrigin) {}

		public string Text {
			get => Origin.Value;
			set => Origin.Value = value;
		}
	}
}
