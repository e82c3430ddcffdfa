/*
 * Base for elements whose data lives in a separate reference node found by the ref-id attribute.
 * The reference is bound in BeforeParse, before the uid and children are handled, so subclasses
 * can parse from it. Once bound, external attributes and a JSON dictionary of reference properties
 * are read from and written to that node.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using Newtonsoft.Json;

namespace Aras.TDF.Base
{
    public abstract class ExternalDocumentElement: DocumentSchemaElement {
        #region Properties

		public string ReferenceId { get; protected set; }
		internal virtual Item ReferencedItem { get; set; }
		protected XmlNode ReferenceNode { get; set; }
		protected bool IsReferenceInited => ReferenceNode != null;
		/// <summary>
		/// True only when a reference is bound and its isBlocked attribute is exactly "true".
		/// </summary>
		public override bool IsBlocked => IsReferenceInited && GetExternalAttribute("isBlocked") == "true";
		protected Dictionary<string, string> ReferenceProperties { get; set; } = new Dictionary<string, string>();

		#endregion

		#region Constructors
		protected ExternalDocumentElement(SchemaElementFactoryBase factory, XmlNode elementOrigin)
		    : base(factory, elementOrigin) { }

        #endregion

        #region Methods

		protected virtual void InitReference(string referenceId) {
            // An empty id, or rebinding to the id already bound, is ignored.
            if (!string.IsNullOrEmpty(referenceId) && (!IsReferenceInited || ReferenceId != referenceId)) {
                XmlNode refNodeNode = Factory.GetReferenceNodeById(referenceId) 
					?? Factory.CreateNewReferenceNode(SchemaType, referenceId);
				// An existing node is reused, otherwise the factory creates one. A node whose name
				// does not match this schema type's reference name is rejected, and the previous
				// state is kept.
				if (refNodeNode != null && SchemaElementFactoryBase.GetElementReferenceNodeName(SchemaType) == refNodeNode.Name) {
					ReferenceId = referenceId;
					SetAttribute(DocumentationUtilities.ReferenceAttribute, referenceId);
					ReferenceNode = refNodeNode;
					string referenceProperties = GetExternalAttribute("referenceProperties");
					if(!string.IsNullOrEmpty(referenceProperties)) {
						ReferenceProperties = JsonConvert.DeserializeObject<Dictionary<string, string>>(referenceProperties);
					} else {
						ReferenceProperties = new Dictionary<string, string>();
					}
				}
			}
		}

		public virtual void RemoveReference() {
			if(ReferenceNode != null) {
				ReferenceId = string.Empty;
				RemoveAttribute(DocumentationUtilities.ReferenceAttribute);
				ReferenceNode = null;
				ReferenceProperties.Clear();
			}
		}

        protected override void BeforeParse() {
            var referenceValue = GetAttribute(DocumentationUtilities.ReferenceAttribute);
            InitReference(referenceValue);
			base.BeforeParse();
        }

        public string GetExternalAttribute(string attributeName) {
			// The external attribute methods need a bound ReferenceNode; with none, a call with a
			// non-empty name throws NullReferenceException.
			return string.IsNullOrEmpty(attributeName) ? string.Empty : ((XmlElement)ReferenceNode).GetAttribute(attributeName);
		}

		public void SetExternalAttribute(string attributeName, string attributeValue) {
			if (!string.IsNullOrEmpty(attributeName)) {
				((XmlElement)ReferenceNode).SetAttribute(attributeName, attributeValue);
			}
		}

		public void RemoveExternalAttribute(string attributeName) {
			if (!string.IsNullOrEmpty(attributeName)) {
				((XmlElement)ReferenceNode).RemoveAttribute(attributeName);
			}
		}

		public string GetReferenceProperty(string propertyName) {
			// A missing key throws KeyNotFoundException.
			return ReferenceProperties[propertyName];
		}

		public void SetReferenceProperty(string propertyName, string propertyValue) {
			if(!string.IsNullOrEmpty(propertyName)) {
				ReferenceProperties[propertyName] = propertyValue;
				// The whole dictionary is re-serialized, so the stored JSON holds every current
				// entry, not just the one set.
				SetExternalAttribute("referenceProperties", JsonConvert.SerializeObject(ReferenceProperties));
			}
		}

        #endregion
    }
}
