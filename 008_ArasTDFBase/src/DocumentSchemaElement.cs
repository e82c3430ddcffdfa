/*
 * Wraps an XML element whose children are parsed into wrapper nodes through the factory, and keeps
 * the wrapper list and the XML tree in step on each insert and removal. Construction reads the
 * content type and parses at once, so overridden BeforeParse and AfterParse run before derived
 * constructor bodies. Attribute helpers turn prefixed names into namespace-qualified attributes,
 * and Condition mirrors a JSON map of lists into an attribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using Newtonsoft.Json;

namespace Aras.TDF.Base
{
    public class DocumentSchemaElement: DocumentSchemaNode {
        #region Properties

        [DefaultValue(false)]
        protected bool IsParsing { get; set; }

		public ElementContentType ContentType { get; protected set; }
		public string Uid { get; protected set; }
		private string _condition;
		public virtual bool IsEmpty => false;
		public virtual bool IsBlocked => false;
		public string Condition {
			get => _condition;
			set {
				// Only a changed value is processed. Null, an empty string or a JSON object with
				// no keys such as "{}" clears the field and removes the attribute, while
				// "{\"a\":[\"b\"]}" is stored and written. Invalid JSON throws from the
				// deserializer.
				if (_condition != value) {
					bool isEmptyValue = true;
					if (!string.IsNullOrEmpty(value)) {
						var conditionDict = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(value);
						if (conditionDict != null && conditionDict.Count > 0) {
							isEmptyValue = false;
						}
					}
					if (!isEmptyValue) {
						_condition = value;
						SetAttribute(DocumentationUtilities.ConditionAttribute, value);
					}
					else {
						_condition = string.Empty;
						RemoveAttribute(DocumentationUtilities.ConditionAttribute);
					}
				}
			}
		}

		/// <summary>
		/// Dynamic content is parsed from a node the factory supplies, while Origin stays this
		/// element's own XML.
		/// </summary>
		protected virtual XmlNode OriginForParse => ContentType != ElementContentType.Dynamic ? Origin : Factory.GetDynamicContent(this);

		#endregion

		#region Constructors

		public DocumentSchemaElement(SchemaElementFactoryBase factory, XmlNode elementOrigin)
        : base(factory, elementOrigin) {
            ContentType = Factory.GetElementContentType(this);
            ParseOrigin();
        }

        #endregion

        #region Methods

        protected void ParseOrigin() {
	        IsParsing = true;
	        if (Origin != null) {
				// Clearing first makes a re-parse, such as the one after SetExternalBlock rebinds,
				// rebuild the list instead of appending duplicates.
				ChildElements.Clear();

				BeforeParse();
				foreach (XmlNode childNode in OriginForParse.ChildNodes) {
					DocumentSchemaNode childElement = Factory.ParseElement(childNode);
					// Children point back to this element before AfterParse runs, so subclasses
					// see a linked tree.
					childElement.Parent = this;
					ChildElements.Add(childElement);
				}
				AfterParse();
			}
			IsParsing = false;
		}

		protected virtual void BeforeParse() {
            // Makes sure each parsed element carries a uid attribute, which AfterParse then copies
            // into Uid.
            if (string.IsNullOrEmpty(GetAttribute(DocumentationUtilities.UidAttribute))) {
                SetAttribute(DocumentationUtilities.UidAttribute, DocumentationUtilities.NewGuid());
            }

			if(ContentType == ElementContentType.Dynamic) {
				// Each aras:block ancestor with a non-empty id overwrites ownerId in turn, so the
				// outermost such block wins.
				for (XmlNode parentNode = Origin.ParentNode; parentNode != null; parentNode = parentNode.ParentNode) {
					if(parentNode.Name == DocumentationUtilities.BlockReferenceName) {
						string blockId = parentNode.Attributes[DocumentationUtilities.BlockIdAttribute].Value;
						if(!string.IsNullOrEmpty(blockId)) {
							SetAttribute(DocumentationUtilities.OwnerIdAttribute, blockId);
						}
					}
				}
			}
		}

		protected virtual void AfterParse() {
			Uid = GetAttribute(DocumentationUtilities.UidAttribute);
			_condition = GetAttribute(DocumentationUtilities.ConditionAttribute);
        }

		public int AddChild(DocumentSchemaNode targetElement) {
			return InsertChild(targetElement, Childs.Count);
        }

        public int InsertChild(DocumentSchemaNode targetElement, int insertPosition) {
            if (targetElement != null && !ChildElements.Contains(targetElement)) {
                // The position is clamped to the range 0..Count: with three children, 7 appends
                // and -2 inserts before the first child.
                insertPosition = Math.Max(0, Math.Min(Childs.Count, insertPosition));

                if (insertPosition == Childs.Count) {
                    Origin.AppendChild(targetElement.Origin);
                    ChildElements.Add(targetElement);
                }
                else {
                    Origin.InsertBefore(targetElement.Origin, Childs[insertPosition].Origin);
                    ChildElements.Insert(insertPosition, targetElement);
                }
				targetElement.Parent = this;
				OnChange();
				// Returns the new child count, or -1 when the node is null or is already a child.
				return Childs.Count;
            }

            return -1;
        }

        public virtual void RemoveChild(DocumentSchemaNode schemaNode) {
			if (schemaNode != null && ChildElements.Contains(schemaNode)) {
				schemaNode.Parent = null;
				ChildElements.Remove(schemaNode);
				Origin.RemoveChild(schemaNode.Origin);
				OnChange();
			}

        }

        public virtual void ClearChilds() {
			// Setting IsEmpty on the XmlElement drops all of its XML children, which matches the
			// cleared list.
			if(Childs.Count > 0) {
                ChildElements.Clear();
				((XmlElement)Origin).IsEmpty = true;
			}
        }

		public string GetAttribute(string attributeName) {

			if (!string.IsNullOrEmpty(attributeName)) {

				// A prefixed name such as "aras:id" is resolved to a local name plus a namespace.
				// A missing attribute reads as an empty string.
				if (attributeName.Contains(":")) {
					var qualifiedName = Factory.ValidationHelper.GetXmlQualifiedNameByNodeName(attributeName);
					return ((XmlElement) Origin).GetAttribute(qualifiedName.Name, qualifiedName.Namespace);
				}
				return ((XmlElement)Origin).GetAttribute(attributeName);
			}

			return string.Empty;
		}

		public virtual void SetAttribute(string attributeName, string attributeValue) {
			if (!string.IsNullOrEmpty(attributeName)) {
				
				if (attributeName.Contains(":")) {
					var qualifiedName = Factory.ValidationHelper.GetXmlQualifiedNameByNodeName(attributeName);
					XmlAttribute newAttribute = Origin.Attributes?[qualifiedName.Name, qualifiedName.Namespace];
					
					if (newAttribute == null) {
						// The prefix is the text before the first colon, so "aras:condition"
						// creates an attribute with the prefix "aras" in the resolved namespace.
						string prefix = attributeName.Substring(0, attributeName.IndexOf(":", StringComparison.Ordinal));
						newAttribute = Origin.OwnerDocument.CreateAttribute(prefix, qualifiedName.Name, qualifiedName.Namespace);
						Origin.Attributes.Append(newAttribute);
					}
					newAttribute.Value = attributeValue;
					return;
				}

				((XmlElement)Origin).SetAttribute(attributeName, attributeValue);
            }
		}

        public void RemoveAttribute(string attributeName) {
			if (!string.IsNullOrEmpty(attributeName)) {

				if (attributeName.Contains(":")) {
					var qualifiedName = Factory.ValidationHelper.GetXmlQualifiedNameByNodeName(attributeName);
					((XmlElement) Origin).RemoveAttribute(qualifiedName.Name, qualifiedName.Namespace);
					return;
				}

				((XmlElement) Origin).RemoveAttribute(attributeName);
			}
        }

        /// <summary>
        /// Hook called after each insert or removal; it does nothing here.
        /// </summary>
        public virtual void OnChange() { }
        #endregion
    }
}
