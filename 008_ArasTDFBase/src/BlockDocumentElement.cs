/*
 * Wraps a block element that can be bound to a shared external block; once bound, its children are
 * parsed from the reference node instead of its own XML. Binding happens either from the local
 * ref-id attribute during base construction, or afterwards through an external block id, which
 * re-parses the content.
 */
using System.Xml;

namespace Aras.TDF.Base
{
	public class BlockDocumentElement : ExternalDocumentElement {
		#region Properties

		public string BlockId { get; set; }

		public TextDocumentElement TextContainer { get; set; }

		protected override XmlNode OriginForParse => IsReferenceInited ? ReferenceNode : Origin;

		#endregion

		#region Constructors

		public BlockDocumentElement(SchemaElementFactoryBase factory, XmlNode nodeOrigin): this(factory, nodeOrigin, string.Empty) {}

		public BlockDocumentElement(SchemaElementFactoryBase factory, XmlNode nodeOrigin, string externalBlockId)
		: base(factory, nodeOrigin) {
			Initialize(externalBlockId);
		}

		#endregion

		#region Methods
		/// <summary>
		/// Runs after the base constructor has already parsed, so a binding made there from ref-id
		/// takes priority over the external block id.
		/// </summary>
		protected void Initialize(string externalBlockId) {
			if (!IsReferenceInited) {
				SetExternalBlock(externalBlockId);
			}
		}

		public bool IsExternal => IsReferenceInited;

		protected override void InitReference(string referenceId) {
			base.InitReference(referenceId);

			if (IsReferenceInited) {
				BlockId = GetExternalAttribute(DocumentationUtilities.BlockIdAttribute);
				SetAttribute(DocumentationUtilities.ReferenceTypeAttribute, "external");
			}

			// Item AML is read from the shared node when bound, otherwise from this element.
			string itemAMLValue = IsReferenceInited ? GetExternalAttribute(DocumentationUtilities.ItemAMLAttribute) : GetAttribute(DocumentationUtilities.ItemAMLAttribute);
			if (!string.IsNullOrEmpty(itemAMLValue)) {
				ReferencedItem = Factory.InnovatorInstance.newItem();
				ReferencedItem.loadAML(itemAMLValue);
			}
		}

		public void SetExternalBlock(string referenceBlockId) {
			if (!string.IsNullOrEmpty(referenceBlockId)) {
				XmlNode externalBlockNode = Factory.GetExternalBlockReferenceNode(referenceBlockId);
				if (externalBlockNode != null) {
					string referenceId = ((XmlElement)externalBlockNode).GetAttribute(DocumentationUtilities.ReferenceAttribute);
					if (ReferenceId != referenceId) {
						InitReference(referenceId);
						// Re-parse so that the children come from the newly bound reference node.
						ParseOrigin();
					}
				}
			}
		}

		#endregion
	}
}
