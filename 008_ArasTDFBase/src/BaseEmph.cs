/*
 * Wraps an inline emphasis element. Setting Parent finds the nearest Text-flagged ancestor, stores
 * it as TextContainer and registers this element with it.
 */
using System.Xml;

namespace Aras.TDF.Base
{
	public class BaseEmph: ExternalDocumentElement {
		#region Properties

		public TextDocumentElement TextContainer { get; set; }
		public int Index { get; set; }
		public override DocumentSchemaElement Parent {
			get => base.Parent;
			set {
				base.Parent = value;
				TextContainer = FindOwner();
				TextContainer?.RegisterString(this);
			}
		}

		public virtual EmphTypes EmphType => EmphTypes.None;

		#endregion

		#region Constructors

		public BaseEmph(SchemaElementFactoryBase factory, XmlNode nodeOrigin)
			: base(factory, nodeOrigin) {}

		#endregion

		#region Methods

		private TextDocumentElement FindOwner() {
			DocumentSchemaElement temp = Parent;
			while (temp != null && !temp.SchemaType.HasFlag(SchemaNodeDataTypes.Text)) {
				temp = temp.Parent;
			}
			// This is null when no Text ancestor exists or that ancestor is not a
			// TextDocumentElement, and the Parent setter then skips registration.
			return temp as TextDocumentElement;
		}

		#endregion
	}
}
