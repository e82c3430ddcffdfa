/*
 * Static XML helpers for the server core: serialising a document to text, copying and importing
 * nodes, creating whitespace-preserving documents, reading a value from a relative path, and
 * appending elements. The helpers also turn characters that cannot appear in an element name into
 * _xHHHH_ codes. AppendNewElementIfNotExist encodes the name before using it both as the XPath
 * query and as the new element's name, so lookup and creation agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;

namespace Aras.Server.Core
{
    internal static class BaseXml
    {
        /// <summary>
        /// Each key maps to "_x", four hex digits and "_". None of these replacement strings
        /// contains a key, so a replaced string never gains new special characters.
        /// </summary>
        private static readonly Dictionary<char, string> SpecialCharacters = new Dictionary<char, string>
        {
            { '>', "_x003E_" },
            { '<', "_x003C_" },
            { '&', "_x0026_" },

            { '%', "_x0025_" },
            { '"', "_x0022_" },
            { '\'',"_x0027_" },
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
            { ']', "_x005D_" }

        };

        internal static string XmlDocumentToString(XmlDocument xmlDocument)
        {
            // The output has no XML declaration, and any line breaks the writer emits are CRLF.
            var xwsettings = new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                NewLineChars = "\r\n"
            };
            using (var stringWriter = new StringWriter())
            using (var xmlTextWriter = XmlWriter.Create(stringWriter, xwsettings))
            {
                xmlDocument.Save(xmlTextWriter);
                return stringWriter.ToString();
            }
        }

        internal static void CopyXmlDocument(XmlDocument copyTo, XmlDocument copyFrom)
        {
            // Only the root element is copied; declarations, comments or processing instructions
            // outside it are not.
            CopyXmlDocument(copyTo, copyFrom.DocumentElement);
        }

        internal static void CopyXmlDocument(XmlDocument copyTo, XmlElement copyFrom)
        {
            // RemoveAll clears every existing child of the target, including any declaration,
            // before the deep import. The target ends with the imported element as its only child.
            copyTo.RemoveAll();
            copyTo.AppendChild(copyTo.ImportNode(copyFrom, true));
        }

        internal static string GetNodeElement(XmlNode anode, string elementXPath)
        {
            return GetNodeElement(anode, elementXPath, null);
        }

        internal static string GetNodeElement(XmlNode anode, string elementXPath, XmlNamespaceManager nsManager)
        {
            string result;
            XmlNode xmlNode;

            if (anode is XmlDocument xmlDocument)
            {
                xmlNode = xmlDocument.DocumentElement;
            }
            else
            {
                xmlNode = anode;
            }
            // backward compatibility for id
            if (string.Equals(xmlNode.LocalName, "Item", StringComparison.Ordinal) && string.Equals(elementXPath, "id", StringComparison.Ordinal))
            {
                // On an Item element, "id" is answered from the attribute first. If the attribute
                // is missing, the call falls through to an ordinary XPath lookup.
                var value = xmlNode.Attributes["id"];
                if (value != null)
                {
                    return value.Value;
                }
            }

            XmlNode node = nsManager == null ?
                xmlNode.SelectSingleNode(elementXPath) :
                xmlNode.SelectSingleNode(elementXPath, nsManager);

            if (node == null)
            {
                return null;
            }

            // A matched element that holds an Item child yields that Item's id attribute rather
            // than text, so <owner><Item id="A1"/></owner> gives "A1". A path with no match
            // returns null, and other matches return InnerText.
            if (node.NodeType == XmlNodeType.Element)
            {
                var item = (XmlElement)node.SelectSingleNode("./Item");
                if (item != null)
                {
                    result = item.GetAttribute("id");
                }
                else
                {
                    result = node.InnerText;
                }
            }
            else
            {
                result = node.InnerText;
            }
            return result;
        }

        internal static void ImportNode(XmlNode source, XmlDocument target, XmlNode targetNode)
        {
            var importedNode = target.ImportNode(source, true);
            targetNode.AppendChild(importedNode);
        }

        internal static XmlDocument CreateNewXMLDocument()
        {
            // PreserveWhitespace keeps whitespace-only text nodes on load, so they appear among
            // ChildNodes and in InnerText.
            return new XmlDocument { PreserveWhitespace = true };
        }

        internal static XmlDocument CreateNewXMLDocument(string xmlString)
        {
            XmlDocument result = CreateNewXMLDocument();
            result.LoadXml(xmlString);
            return result;
        }

        internal static XmlElement AppendNewNode(XmlNode node, string nodeName)
        {
            // OwnerDocument is null only when node is itself an XmlDocument, so the cast selects
            // the document that creates the element.
            XmlElement result = (node.OwnerDocument ?? (XmlDocument)node).CreateElement(nodeName);
            node.AppendChild(result);
            return result;
        }

        internal static XmlElement AppendNewElementIfNotExist(XmlNode node, string nodeName)
        {
            // For example, "a/b" becomes "a_x002F_b", so the slash is not read as an XPath step.
            nodeName = ReplaceSpecialCharsToUnicode(nodeName);
            XmlElement result = (XmlElement)node.SelectSingleNode(nodeName);
            if (result is null)
            {
                result = AppendNewNode(node, nodeName);
            }
            return result;
        }

        internal static XmlNode GetNodeIfExists(XmlElement node, string elementName, out bool isNull)
        {
            var valueNode = node.SelectSingleNode(elementName);

            if (valueNode == null)
            {
                isNull = false;
            }
            else
            {
                var isNullAttribute = valueNode.Attributes["is_null"];
                // isNull is true only when the element exists, carries is_null="1" and has empty
                // text. A missing element returns null with isNull false, so callers check the
                // returned node to tell absence from an explicit null.
                isNull = isNullAttribute != null && string.Equals(isNullAttribute.Value, "1", StringComparison.Ordinal) && string.IsNullOrEmpty(valueNode.InnerText);
            }

            return valueNode;
        }

        internal static bool TryGetNotEmptyElementValue(XmlNode node, string elementName, out string elementValue)
        {
            // elementValue is still set on a false result: null for a missing node, "" for an
            // empty one.
            elementValue = GetNodeElement(node, elementName);
            if (string.IsNullOrEmpty(elementValue))
            {
                return false;
            }
            return true;
        }

        internal static string Escape4XML(string xmlString)
        {
            // Null and empty strings pass through unchanged.
            return xmlString.EscapeXml();
        }

        internal static string ReplaceSpecialCharsToUnicode(string str)
        {
            int charIndex = str.IndexOfAny( SpecialChars);

            if (charIndex < 0)
            {
                return str;
            }

            string tempStr = str;
            // Positions are searched in tempStr, the unmodified input, so indices stay valid while
            // str grows. Each hit replaces every occurrence of that character at once, and later
            // repeats find nothing left: "a:b:c" becomes "a_x003A_b_x003A_c" on the first hit.
            while (charIndex >= 0)
            {
                char resChar = tempStr[charIndex];
                if (SpecialCharacters.TryGetValue(resChar, out string unicodeChar))
                {
                    str = str.Replace(resChar.ToString(), unicodeChar);
                }

                charIndex = tempStr.IndexOfAny(SpecialChars, charIndex + 1);
            }

            return str;
        }

        /// <summary>
        /// Static initialisers run in textual order, so this array must stay below
        /// SpecialCharacters; placed above it, Keys would be read from a null field.
        /// </summary>
        static readonly char[] SpecialChars = SpecialCharacters.Keys.ToArray();
    }
}
