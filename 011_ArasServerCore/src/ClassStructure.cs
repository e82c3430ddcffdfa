/*
 * Builds an in-memory tree of classification nodes for one item type from a <class> XML element
 * tree. The constructor loads the XML, or a lone root class when none is given, and fills in
 * missing id attributes through ConvertForCompatibility. It then walks the elements with
 * AppendClassStructureItem to create ClassStructureItem objects whose full names are slash-joined
 * paths below the root. Item finds a node by that full name, and LtOrEq tests whether one node is
 * another or one of its ancestors. The document and item set are NonSerialized and are not carried
 * through serialisation.
 */
using Aras.Cryptography;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace Aras.Server.Core
{
    [Serializable]
    class ClassStructure
    {
        [NonSerialized]
        internal XmlDocument ClassStructureDocument = BaseXml.CreateNewXMLDocument();

        [NonSerialized]
        internal HashSet<ClassStructureItem> ClassStructureItems = new HashSet<ClassStructureItem>();

        internal ClassStructure(string classStructure, string itemTypeId)
        {
            string input = classStructure;
            if (string.IsNullOrEmpty(input))
            {
                // With no structure given, the tree is a single root whose id is the item type id
                // and whose full name is "".
                input = string.Format(CultureInfo.InvariantCulture, "<class id='{0}'/>", itemTypeId);
                ClassStructureDocument.LoadXml(input);
            }
            else
            {
                ClassStructureDocument.LoadXml(input);
                ConvertForCompatibility(ClassStructureDocument.DocumentElement, itemTypeId);
            }
            AppendClassStructureItem(ClassStructureDocument.DocumentElement, null);
        }

        internal static void ConvertForCompatibility(XmlElement node, string parentXpath)
        {
            var xpath = new StringBuilder(parentXpath);
            string classId;
            // The root is the element whose parent is the document: its name is dropped and its id
            // defaults to parentXpath, which is the item type id. Deeper ids hash the item type id
            // plus the names along the path. For item type id "T", root child "A" hashes "TA" (no
            // separator after the root), and its child "B" hashes "TA/B".
            if (node.OwnerDocument.Equals(node.ParentNode))
            {
                node.RemoveAttribute("name");
                classId = xpath.ToString();
            }
            else
            {
                xpath.Append(node.GetAttribute("name"));
                classId = GenerateClassId(xpath.ToString());
                xpath.Append('/');
            }
            // Existing id attributes are kept; only empty or missing ones are filled.
            if (string.IsNullOrEmpty(node.GetAttribute("id")))
            {
                node.SetAttribute("id", classId);
            }
            foreach (var childNode in node.ChildNodes)
            {
                ConvertForCompatibility((XmlElement)childNode, xpath.ToString());
            }
        }

        private static string GenerateClassId(string input)
        {
            var bytes = ((IHashAlgorithmProvider)new HashAlgorithmProvider()).CreateSha256HashAlgorithm().ComputeHash(input);

            // The first 16 bytes of the SHA-256 hash are written as uppercase hex, giving a
            // 32-character id.
            return bytes
                .Take(16)
                .Aggregate(
                    new StringBuilder(32),
                    (sb, b) => sb.Append(b.ToString("X2", CultureInfo.InvariantCulture)))
                .ToString();
        }

        internal ClassStructureItem Item(string classification)
        {
            // A null classification is read as "", which matches the root's full name.
            string queryClassName = classification == null ? string.Empty : classification;
            foreach (var item in ClassStructureItems)
            {
                if (string.Equals(queryClassName, item.ClassFullName, StringComparison.Ordinal))
                {
                    return item;
                }
            }

            return null;
        }

        internal HashSet<ClassStructureItem> Items => ClassStructureItems;

        /// <summary>
        /// True when the tree holds at most the root, with no subclasses.
        /// </summary>
        internal bool IsEmpty => ClassStructureItems.Count <= 1;

        internal bool LtOrEq(ClassStructureItem a, ClassStructureItem b)
        {
            // This throws only when neither item belongs to this structure. The loop walks up from
            // b through its parents, so the result is true when a is b or an ancestor of b. With
            // root R above A, LtOrEq(R, A) is true and LtOrEq(A, R) is false.
            if (!ClassStructureItems.Contains(a) && !ClassStructureItems.Contains(b))
            {
                throw new ArgumentException("Compared objects must belong to the current ClassStructure.");
            }

            bool result = false;
            ClassStructureItem top = b;
            while (top != null && !result)
            {
                result = a == top;
                top = top.ParentStructureItem;
            }

            return result;
        }

        private void AppendClassStructureItem(XmlElement classNd, ClassStructureItem parentItm)
        {
            if (classNd == null)
            {
                throw new ArgumentNullException(nameof(classNd));
            }

            // "*" selects element children only, so text and whitespace nodes neither make a node
            // non-leaf nor get recursed into.
            XmlNodeList childNodes = classNd.SelectNodes("*");
            var id = classNd.GetAttribute("id");
            if (!string.Equals("class", classNd.LocalName, StringComparison.Ordinal) || string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("Input class node has localName<>'class' or its id attribute is empty. Class node xml is "
                    + classNd.OuterXml + " Full xml is " + classNd.OwnerDocument.OuterXml);
            }

            bool isLeaf = childNodes.Count == 0;

            var className = classNd.GetAttribute("name");
#pragma warning disable SA1131 // Use readable conditions
            // Only the root may lack a name; every other class element must carry one.
            if (parentItm != null && string.IsNullOrEmpty(className))
#pragma warning restore SA1131 // Use readable conditions
            {
                throw new ArgumentException("Input class node name attribute is empty. Class node xml is "
                    + classNd.OuterXml + " Full xml is " + classNd.OwnerDocument.OuterXml);
            }

            var item = new ClassStructureItem(className, id, isLeaf, parentItm);

            // ClassStructureItem does not override Equals, so the set compares by reference and
            // each element adds its own entry. Entries are added parent first, depth first.
            ClassStructureItems.Add(item);

            foreach (XmlElement fc in childNodes)
            {
                AppendClassStructureItem(fc, item);
            }
        }
    }

    class ClassStructureItem
    {
        internal bool IsLeaf { get; }

        internal string ClassName { get; }

        internal string ClassId { get; }

        internal string ClassFullName { get; }

        // null for root
        internal ClassStructureItem ParentStructureItem { get; }

        internal ClassStructureItem(string className, string classId, bool isLeaf, ClassStructureItem parentStructureItem)
        {
            IsLeaf = isLeaf;
            ClassId = classId;
            ClassName = className;
            ParentStructureItem = parentStructureItem;
            // The root's full name is "", a first-level node's is its own name, and deeper nodes
            // use the parent's full name plus "/" plus the name. Under root R > A > B, B's full
            // name is "A/B".
            if (ParentStructureItem == null)
            {
                ClassFullName = string.Empty;
            }
            else if (string.IsNullOrEmpty(ParentStructureItem.ClassFullName))
            {
                ClassFullName = ClassName;
            }
            else
            {
                ClassFullName = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", parentStructureItem.ClassFullName, ClassName);
            }
        }
    }
}
