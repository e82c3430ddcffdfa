/*
 * Turns class-structure XML, a tree of nested class elements, into a set of ClassStructureItem
 * nodes that point to their parents. Ids missing from the XML are filled first. Empty input
 * becomes a single root class whose id is the item type id. Each node's full name joins the names
 * below the root with '/'. Item finds a node by that full name, and LtOrEq tests whether one node
 * is the other or one of its ancestors.
 */
using System;
using System.Xml;
using System.Globalization;
using System.Linq;
using System.Text;
using Aras.Cryptography;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    class ClassStructureItem
    {
        internal bool IsLeaf { get; }
        internal string ClassName { get; }
        internal string ClassId { get; }
        internal string ClassFullName { get; }
        internal ClassStructureItem? ParentStructureItem { get; }

        /// <summary>
        /// The root's full name is empty. A child of the root uses its own name, and deeper nodes
        /// add "/name" to the parent's full name. For example, root &gt; Doc &gt; Spec gives
        /// "Doc/Spec".
        /// </summary>
        internal ClassStructureItem(string className, string classId, bool isLeaf, ClassStructureItem? parentStructureItem)
        {
            IsLeaf = isLeaf;
            ClassId = classId;
            ClassName = className;
            ParentStructureItem = parentStructureItem;
            if (ParentStructureItem is null)
            {
                ClassFullName = string.Empty;
            }
            else
            {
                if (string.IsNullOrEmpty(ParentStructureItem.ClassFullName))
                {
                    ClassFullName = ClassName;
                }
                else
                {
                    ClassFullName = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", parentStructureItem!.ClassFullName, ClassName);
                }
            }
        }
    }

    [Serializable()]
    class ClassStructure
    {
        /// <summary>
        /// Neither the document nor the item set is serialized; both are filled only by the
        /// constructor.
        /// </summary>
        [NonSerialized()]
        internal XmlDocument ClassStructureDocument = BaseXml.CreateNewXMLDocument();
        [NonSerialized()]
        internal HashSet<ClassStructureItem> ClassStructureItems = [];

        internal ClassStructure(string classStructure, string itemTypeId)
        {
            var clsStruct = classStructure;

            if (string.IsNullOrEmpty(clsStruct))
            {
                // Empty input skips ConvertForCompatibility, and the one root class takes the item
                // type id directly.
                clsStruct = string.Format(CultureInfo.InvariantCulture, "<class id='{0}'/>", itemTypeId);
                Net.XmlHelper.LoadXml(ClassStructureDocument, clsStruct);
            }
            else
            {
                Net.XmlHelper.LoadXml(ClassStructureDocument, clsStruct);
                ConvertForCompatibility(ClassStructureDocument.DocumentElement!, itemTypeId);
            }
            AppendClassStructureItem(ClassStructureDocument.DocumentElement!, null);
        }

        /// <summary>
        /// The root is the element whose parent is the document: its name is removed and its id
        /// defaults to parentXpath, the item type id. Other nodes add their name to the path and
        /// get a hashed id; only empty id attributes are filled. For example, with item type id
        /// "T", child "A" gets the hash of "TA" and its child "B" the hash of "TA/B", because the
        /// root adds no '/'.
        /// </summary>
        internal static void ConvertForCompatibility(XmlElement node, string parentXpath)
        {
            var nodeXpath = new StringBuilder(parentXpath);

            string classId;
            if (node.OwnerDocument!.Equals(node.ParentNode))
            {
                node.RemoveAttribute("name");
                classId = nodeXpath.ToString();
            }
            else
            {
                nodeXpath.Append(node.GetAttribute("name"));
                classId = GenerateClassId(nodeXpath.ToString());

                nodeXpath.Append('/');
            }

            if (string.IsNullOrEmpty(node.GetAttribute("id")))
            {
                node.SetAttribute("id", classId);
            }

            foreach (XmlElement child in node.ChildNodes)
            {
                ConvertForCompatibility(child, nodeXpath.ToString());
            }
        }

        /// <summary>
        /// Returns the first 16 bytes of the SHA-256 hash of the input as 32 uppercase hex
        /// characters.
        /// </summary>
        private static string GenerateClassId(string input)
        {
            Sha256HashAlgorithmBuilder _sha256Builder = new Sha256HashAlgorithmBuilder();

            return _sha256Builder.Build().ComputeHash(input)
                             .Take(16)
                             .Aggregate(new StringBuilder(), (StringBuilder sb, byte b) => sb.Append(b.ToString("X2", CultureInfo.InvariantCulture)))
                             .ToString();
        }


        internal ClassStructureItem? Item(string classification)
        {
            // A null classification is treated as empty, which matches the root's empty full name.
            // The search is linear over the set.
            var cls = classification ?? string.Empty;

            foreach (var itm in ClassStructureItems)
            {
                if (string.Equals(cls, itm.ClassFullName, StringComparison.Ordinal))
                {
                    return itm;
                }
            }

            return null;
        }

        internal HashSet<ClassStructureItem> Items => ClassStructureItems;

        /// <summary>
        /// True when the structure holds at most the root class.
        /// </summary>
        internal bool IsEmpty => ClassStructureItems.Count <= 1;

        internal bool LtOrEq(ClassStructureItem a, ClassStructureItem b)
        {
            // Throws only when neither node is in this structure; one foreign node is allowed
            // through.
            if (!ClassStructureItems.Contains(a) && !ClassStructureItems.Contains(b))
            {
                throw new ArgumentException("Compared objects must belong to the current ClassStructure.");
            }

            var isAncestor = false;

            // Compares a with b first and then with each parent of b, stopping at the first match
            // or past the root. For example, LtOrEq(root, Spec) is true and LtOrEq(Spec, root) is
            // false.
            for (var itm = b; itm != null && !isAncestor; isAncestor = ReferenceEquals(a, itm), itm = itm.ParentStructureItem)
            { }

            return isAncestor;
        }

        /// <summary>
        /// Walks the tree depth first and adds each node before its children, so a parent item
        /// always exists when its children are built. Every element must be named class and have an
        /// id, and every non-root element must have a name.
        /// </summary>
        private void AppendClassStructureItem(XmlElement classNd, ClassStructureItem? parentItm)
        {
            if (classNd is null)
            {
                throw new ArgumentNullException("classNd");
            }

            // "*" selects child elements only, so a class with only text or comments counts as a
            // leaf.
            var nodes = classNd.SelectNodes("*");
            var classId = classNd.GetAttribute("id");

            if (!string.Equals("class", classNd.LocalName, StringComparison.Ordinal) || string.IsNullOrEmpty(classId))
            {
                throw new ArgumentException("Input class node has localName<>'class' or its id attribute is empty. Class node xml is " + classNd.OuterXml + " Full xml is " + classNd.OwnerDocument!.OuterXml);
            }

            var leaf = nodes!.Count == 0;
            var className = classNd.GetAttribute("name");

            if (parentItm != null && string.IsNullOrEmpty(className))
            {
                throw new ArgumentException("Input class node name attribute is empty. Class node xml is " + classNd.OuterXml + " Full xml is " + classNd.OwnerDocument!.OuterXml);
            }

            ClassStructureItem currentItem = new ClassStructureItem(className, classId, leaf, parentItm);
            ClassStructureItems.Add(currentItem);

            foreach (XmlElement currentChild in nodes)
            {
                AppendClassStructureItem(currentChild, currentItem);
            }
        }
    }
}
