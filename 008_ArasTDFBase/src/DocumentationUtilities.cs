/*
 * Shared attribute and element names for the documentation XML, plus static helpers for building
 * namespace managers, copying attributes, removing attributes by prefix, checking vault and local
 * URLs, and generating GUIDs. The private constructor prevents instances, so every member is used
 * statically.
 */
using System;
using System.Xml;

namespace Aras.TDF.Base
{
	public sealed class DocumentationUtilities
	{
		#region Fields
		public const string ArasPrefix = "aras";

		public const string UidAttribute = "aras:id";
		public const string ReferenceAttribute = "ref-id";
		public const string ItemAMLAttribute = "aras:itemAML";
		public const string ConditionAttribute = "aras:condition";
		public const string ReferenceTypeAttribute = "by-reference";
		public const string MergeMatrixAttribute = "MergeMatrix";
		public const string BlockIdAttribute = "blockId";

		public const string BlockReferenceName = "aras:block";
		public const string ItemReferenceName = "aras:item";
		public const string ImageReferenceName = "aras:image";
		public const string ImageSrcAttribute = "src";
		public const string ImageIdAttribute = "imageId";

		public const string ListTypeAttribute = "type";

		/// <summary>
		/// A vault URL is this prefix followed by the file id.
		/// </summary>
		public const string VaultPrefix = "vault:///?fileId=";
		public const string LocalhostUrlPart = "//localhost/";
		public const string ImageLocalPrefix = "../images/";
		
		public const string UrlSeparator = "/";
		public const string FileLocalPrefix = "../";
		public const string ResourceDirectoryName = "Resources";
		public const string ResourcePathAttribute = "ResourcePath";

		public const string LinkAttributeName = "link";
		public const string LinkReferenceName = "aras:link";
		public const string LinkBlockAttribute = "targetBlock";
		public const string LinkElementAttribute = "targetElement";
		public const string LinkUrlAttribute = "url";
		public const string LinkIdAttribute = "linkId";
		public const string LinkPathAttribute = "path";
		public const string LinkTypeAttribute = "linktype";

		public const string ImageItemTypeName = "tp_Image";
		public const string OwnerIdAttribute = "ownerId";
		#endregion

		private DocumentationUtilities() {
        }

		/// <summary>
		/// Only namespace declarations on the root element are registered; a null document yields
		/// null.
		/// </summary>
		public static XmlNamespaceManager CreateNamespaceManager(XmlDocument contentDocument) {
			if (contentDocument != null) {
				XmlNamespaceManager result = new XmlNamespaceManager(contentDocument.NameTable);
				foreach (XmlAttribute elementAttribute in contentDocument.DocumentElement.Attributes) {
					if (IsNamespaceAttribute(elementAttribute)) {
						// A default declaration xmlns="..." maps the empty prefix, and
						// xmlns:aras="..." maps "aras".
						result.AddNamespace(string.IsNullOrEmpty(elementAttribute.Prefix)
							? string.Empty
							: elementAttribute.LocalName, elementAttribute.Value);
					}
				}
				return result;
			}

			return null;
		}

		public static bool IsNamespaceAttribute(XmlAttribute elementAttribute) {
			return elementAttribute != null && (elementAttribute.Name == "xmlns" || elementAttribute.Prefix == "xmlns");
		}

		public static bool IsDefaultNamespaceAttribute(XmlAttribute elementAttribute, XmlNamespaceManager nsManager) {
			if(elementAttribute != null && nsManager != null) {
				// A default declaration counts when it is empty or equals the manager's default
				// namespace. A prefixed declaration counts when the manager knows that prefix.
				// Anything else, including null input, gives false.
				if(elementAttribute.Name == "xmlns") {
					return string.IsNullOrEmpty(elementAttribute.Value) || string.Equals(elementAttribute.Value, nsManager.DefaultNamespace, StringComparison.Ordinal);
				} else if (elementAttribute.Prefix == "xmlns") {
					return nsManager.HasNamespace(elementAttribute.LocalName);
				}
			}

			return false;
		}

		public static void CopyAttributes(XmlNode sourceNode, XmlNode targetNode, bool replaceExisting) {
			if (sourceNode != null && targetNode != null) {
				foreach (XmlAttribute attribute in sourceNode.Attributes) {
					// The non-short-circuit | evaluates both sides. An attribute is copied when
					// the target lacks it or replaceExisting is set, and Append then replaces a
					// same-named attribute instead of duplicating it.
					if (targetNode.Attributes[attribute.Name] == null | replaceExisting) {
						targetNode.Attributes.Append((XmlAttribute)(attribute.Clone()));
					}
				}
			}
		}

		public static void RemoveDocumentAttributesByPrefix(XmlDocument targetDocument, string attributePrefix, XmlNamespaceManager nsManager) {
			if (targetDocument != null && !string.IsNullOrEmpty(attributePrefix)) {
				// The XPath needs nsManager to resolve the prefix; it selects each element that
				// has at least one attribute in that namespace.
				foreach (XmlNode elementWithAttribute in targetDocument.SelectNodes($"//*[@{attributePrefix}:*]", nsManager)) {
					// Walks backwards so that removing an attribute does not shift the indexes
					// still to be visited.
					for (int i = elementWithAttribute.Attributes.Count - 1; i >= 0; i--) {
						XmlAttribute attribute = elementWithAttribute.Attributes[i];
						if (string.Equals(attribute.Prefix, attributePrefix, StringComparison.Ordinal)) {
							elementWithAttribute.Attributes.Remove(attribute);
						}
					}
				}
			}
		}

		public static void RemoveNodeAttributesByPrefix(XmlNode targetNode, string attributePrefix, XmlNamespaceManager namespaceManager) {
			if (targetNode?.Attributes != null && !string.IsNullOrEmpty(attributePrefix)) {
				int attributesCounter = targetNode.Attributes.Count;
				// Without a manager the namespace is null, so only the prefix test can match.
				string namespaceValue = (namespaceManager != null) ? namespaceManager.LookupNamespace(attributePrefix) : null;
				// Walks backwards for the same reason. An attribute is removed if its prefix
				// matches, or if its namespace URI equals the one the manager maps the prefix to.
				for (int i = attributesCounter - 1; i >= 0; i--) {
					XmlAttribute attribute = targetNode.Attributes[i];
					if (attribute.Prefix == attributePrefix || attribute.NamespaceURI == namespaceValue) {
						targetNode.Attributes.Remove(attribute);
					}
				}
			}
		}

		public static bool IsVaultUrl(string targetUrl) {
			// The prefix must sit at position 0, compared ordinally; the same text further into
			// the string does not count.
			return !string.IsNullOrEmpty(targetUrl) && targetUrl.IndexOf(VaultPrefix, StringComparison.Ordinal) == 0;
		}

		public static bool IsLocalUrl(string targetUrl) {
			// True for relative paths that start with "../", such as "../images/a.png".
			return !string.IsNullOrEmpty(targetUrl) && targetUrl.IndexOf(FileLocalPrefix, StringComparison.Ordinal) == 0;
		}

		public static string ExtractFileIdFromVaultUrl(string targetUrl) {
			if (!string.IsNullOrEmpty(targetUrl) && IsVaultUrl(targetUrl)) {
				return targetUrl.Substring(VaultPrefix.Length);
			}
			return targetUrl;
		}

		public static string NewGuid() {
			// Format "N" gives 32 hex digits with no hyphens or braces.
			return Guid.NewGuid().ToString("N");
		}
	}
}
