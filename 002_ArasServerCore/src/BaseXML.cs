/*
 * Collects XML helpers used across the server. Documents are created with whitespace preserved,
 * serialized to text without a declaration, and copied between documents by import. Item property
 * values are read by XPath, including the id of a nested Item. Child elements are added, and
 * element names are encoded by turning listed characters into _x...._ tokens through the
 * SpecialCharacters table. ReplaceSpecialCharsToUnicode uses that table, and
 * AppendNewElementIfNotExist encodes every name it is given.
 */
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace Aras.Server.Core
{
    static class BaseXml
    {
        /// <summary>
        /// Maps each character that is replaced in element names to its token; for example '&gt;'
        /// becomes "_x003E_".
        /// </summary>
        private static readonly Dictionary<char, string> SpecialCharacters = new Dictionary<char, string>
                                                                    {
                                                                        { '>', "_x003E_" },
                                                                        { '<', "_x003C_" },
                                                                        { '&', "_x0026_" },
                                                                        { '%', "_x0025_" },
                                                                        { '"', "_x0022_" },
                                                                        { '\'', "_x0027_" },
                                                                        { ':', "_x003A_" },
                                                                        { '^', "_x005E_" },
                                                                        { '+', "_x002B_" },
                                                                        { '*', "_x002A_" },
                                                                        { '/', "_x002F_" },
                                                                        { '`', "_x0060_" },
                                                                        { '~', "_x007E_" },
                                                                        { '@', "_x0040_" },
                                                                        { '#', "_x0023_" },
                                                                        { '$', "_x0024_" },
                                                                        { '(', "_x0028_" },
                                                                        { ')', "_x0029_" },
                                                                        { '!', "_x0021_" },
                                                                        { '№', "_x2116_" },
                                                                        { ';', "_x003B_" },
                                                                        { '?', "_x003F_" },
                                                                        { '\\', "_x005C_" },
                                                                        { '|', "_x007C_" },
                                                                        { ',', "_x002C_" },
                                                                        { '{', "_x007B_" },
                                                                        { '}', "_x007D_" },
                                                                        { '=', "_x003D_" },
                                                                        { '[', "_x005B_" },
                                                                        { ']', "_x005D_" },
                                                                    };

        /// <summary>
        /// The table's keys as an array, so IndexOfAny can find the next listed character.
        /// </summary>
        private static readonly char[] SpecialChars = [.. SpecialCharacters.Keys];

        internal static string XmlDocumentToString(XmlDocument xmlDocument)
        {
            // The text has no XML declaration, and new lines written by the writer use CRLF.
            var settings = new XmlWriterSettings() { OmitXmlDeclaration = true, NewLineChars = "\r\n" };
            using (var textWriter = new StringWriter())
            {
                using (var writer = XmlWriter.Create(textWriter, settings))
                {
                    xmlDocument.Save(writer);
                    return textWriter.ToString();
                }
            }
        }

        internal static void CopyXmlDocument(XmlDocument copyTo, XmlDocument copyFrom)
        {
            CopyXmlDocument(copyTo, copyFrom.DocumentElement!);
        }

        internal static void CopyXmlDocument(XmlDocument copyTo, XmlElement copyFrom)
        {
            // Clears the target first, then appends a deep import of the source element. The
            // source document is left unchanged.
            copyTo.RemoveAll();
            copyTo.AppendChild(copyTo.ImportNode(copyFrom, true));
        }

        internal static string? GetNodeElement(this XmlNode anode, string elementXPath)
        {
            return GetNodeElement(anode, elementXPath, null);
        }

        /// <summary>
        /// A document argument is replaced by its root element. For an Item root and the path "id",
        /// the id attribute is returned when present. Otherwise the XPath match is used: an element
        /// with a child Item gives that Item's id, and anything else gives its inner text. No match
        /// gives null. For example, for &lt;Item id="A"&gt;&lt;owner&gt;&lt;Item
        /// id="B"/&gt;&lt;/owner&gt;&lt;/Item&gt;, "id" gives "A" and "owner" gives "B".
        /// </summary>
        internal static string? GetNodeElement(this XmlNode anode, string elementXPath, XmlNamespaceManager? nsManager)
        {
            var rootNode = !(anode is XmlDocument doc) ? anode : doc.DocumentElement!;

            if (string.Equals(rootNode.LocalName, "Item", System.StringComparison.Ordinal) && string.Equals(elementXPath, "id", System.StringComparison.Ordinal))
            {
                var idAttrNode = rootNode.Attributes!["id"];
                if (idAttrNode != null)
                    return idAttrNode.Value;
            }
            var node = nsManager == null ? rootNode.SelectSingleNode(elementXPath) : rootNode.SelectSingleNode(elementXPath, nsManager);

            if (node == null)
            {
                return null;
            }

            if (node.NodeType == XmlNodeType.Element)
            {
                var elem = (XmlElement?)node.SelectSingleNode("./Item");

                if (elem != null)
                {
                    return elem.GetAttribute("id");
                }

                return node.InnerText;
            }

            return node.InnerText;
        }
        internal static void ImportNode(XmlNode source, XmlDocument target, XmlNode targetNode)
        {
            var node = target.ImportNode(source, true);

            targetNode.AppendChild(node);
        }

        internal static XmlDocument CreateNewXMLDocument()
        {
            var result = Net.XmlHelper.CreateXmlDocument();
            // Every document made here keeps whitespace nodes, including those loaded by the
            // string overload, because the flag is set before loading.
            result.PreserveWhitespace = true;

            return result;
        }

        internal static XmlDocument CreateNewXMLDocument(string xmlString)
        {
            var result = CreateNewXMLDocument();
            Net.XmlHelper.LoadXml(result, xmlString);
            return result;
        }

        internal static XmlElement AppendNewNode(this XmlNode node, string nodeName)
        {
            // OwnerDocument is null only when the node is itself a document, so the cast covers
            // appending to a document's root level.
            var newElement = (node.OwnerDocument ?? (XmlDocument)node).CreateElement(nodeName);
            node.AppendChild(newElement);
            return newElement;
        }

        internal static XmlElement AppendNewElementIfNotExist(this XmlNode node, string nodeName)
        {
            // always replace special characters to unicode
            nodeName = ReplaceSpecialCharsToUnicode(nodeName);
            // The lookup and the new element both use the encoded name. For example, "a/b" is
            // looked up as "a_x002F_b", not as a two-step XPath.
            var elem = (XmlElement?)node.SelectSingleNode(nodeName);
            if (elem == null)
                elem = AppendNewNode(node, nodeName);
            return elem;
        }

        internal static XmlNode? GetNodeIfExists(XmlElement node, string elementName, out bool isNull)
        {
            // A missing child returns null with isNull false. isNull is true only when the child
            // exists, has is_null="1" and has empty text.
            var childNode = node.SelectSingleNode(elementName);

            if (childNode == null)
                isNull = false;
            else
            {
                var isNullNode = childNode.Attributes!["is_null"];
                isNull = isNullNode != null && string.Equals(isNullNode.Value, "1", System.StringComparison.Ordinal) && string.IsNullOrEmpty(childNode.InnerText);
            }

            return childNode;
        }

        internal static bool TryGetNotEmptyElementValue(this XmlNode node, string elementName, out string elementValue)
        {
            // Gives false both when nothing matches and when the value is empty; elementValue is
            // set either way.
            elementValue = GetNodeElement(node, elementName);

            if (string.IsNullOrEmpty(elementValue))
            {
                return false;
            }

            return true;
        }

        internal static string Escape4XML(string xmlString)
        {
            return StringExtensions.EscapeXml(xmlString);
        }

        internal static string ReplaceSpecialCharsToUnicode(string str)
        {
            // When no listed character occurs, the same string instance is returned unchanged.
            var strIndex = str.IndexOfAny(SpecialChars);
            if (strIndex < 0)
            {
                return str;
            }

            // The scan walks the unchanged original while replacements go into str. Each Replace
            // swaps every occurrence of that character, so later repeats find nothing left to
            // replace. For example, "a:b:c" becomes "a_x003A_b_x003A_c". Tokens hold only '_', 'x'
            // and hex digits, none of which are listed, so no inserted text is encoded again.
            var searchedValue = str;
            while (strIndex >= 0)
            {
                var oldValue = searchedValue[strIndex];
                if (SpecialCharacters.TryGetValue(oldValue, out var newValue))
                {
                    str = str.Replace(oldValue.ToString(), newValue!);
                }

                strIndex = searchedValue.IndexOfAny(SpecialChars, strIndex + 1);
            }
            return str;
        }
    }
}
