/*
 * Wraps an Innovator item that another element references, and keeps the item's AML as the first
 * child of the reference node. During parsing, BeforeParse gives the element a ref-id when it
 * lacks one. InitReference then loads the stored AML into a new Item and records its id in the
 * itemId attribute. SetItem replaces the held item with a single-item result, imports its node
 * into this element's document, and writes version details into ReferenceProperties, which are
 * serialized as JSON to the referenceProperties external attribute. While no item is held, every
 * accessor returns an empty string.
 */
using System;
using System.Globalization;
using System.Xml;
using Aras.IOM;
using Newtonsoft.Json;

namespace Aras.TDF.Base
{
    public class ItemDocumentElement : ExternalDocumentElement
    {
        #region Properties

        /// <summary>
        /// Assigned only in InitReference and SetItem. Both also assign ReferencedItem, so
        /// base-class code and this class see the same Item object.
        /// </summary>
        protected Item Item { get; private set; }
        public override bool IsEmpty { get { return Item == null; } }

        public string ItemId
        {
            get { return IsEmpty ? String.Empty : Item.getID(); }
        }

        public string ItemType
        {
            get { return IsEmpty ? String.Empty : Item.getType(); }
        }

        public string ItemTypeId
        {
            // typeId is read as an attribute of the item node, not as a property, so it comes back
            // empty when the AML omits that attribute.
            get { return IsEmpty ? String.Empty : Item.getAttribute("typeId"); }
        }

        #endregion

        #region Constructors

        public ItemDocumentElement(SchemaElementFactoryBase factory, XmlNode elementOrigin)
            : base(factory, elementOrigin)
        {}

        #endregion

        #region Methods

        /// <summary>
        /// Gets the item's property value.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>Empty string if the any error occurs or property value isn't found.</returns>
        public string GetItemProperty(string propertyName)
        {
            return GetItemProperty(propertyName, String.Empty);
        }

        /// <summary>
        /// Gets the item's property value or returns the default value is the specified one.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="defaultValue">The default value of the property.</param>
        public string GetItemProperty(string propertyName, string defaultValue)
        {
            // With no item held, this returns String.Empty rather than defaultValue. The default
            // therefore applies only when an item exists but lacks the property.
            return IsEmpty ? String.Empty : Item.getProperty(propertyName, defaultValue);
        }

        #endregion

        #region Overrided Methods

        protected override void BeforeParse()
        {
            // When the attribute is empty, a new GUID is written to ref-id before base.BeforeParse
            // runs, so the base parse steps find a ref-id on the element.
            ReferenceId = GetAttribute("ref-id");
            if (String.IsNullOrEmpty(ReferenceId))
            {
                SetAttribute("ref-id", DocumentationUtilities.NewGuid());
            }
            base.BeforeParse();
        }

        protected override void InitReference(string referenceId)
        {
            base.InitReference(referenceId);
            // Loads only when the base class resolved the reference and the reference node has
            // content. Only its first child is taken as the item's AML, and further children are
            // ignored.
            if (IsReferenceInited  && ReferenceNode.FirstChild != null)
            {
                Item = ReferencedItem = Factory.InnovatorInstance.newItem();
                Item.loadAML(ReferenceNode.FirstChild.OuterXml);
                SetAttribute("itemId", ItemId);
            }
        }
        #endregion


        public void SetItem(Item referenceItem)
        {
            // A null argument leaves the current item and attributes untouched.
            if (referenceItem == null)
            {
                return;
            }

            // An IOM error result reports a count of -1 and throws with its error text. A count of
            // 0 changes nothing, and more than one item throws.
            int itemCount = referenceItem.getItemCount();
            switch (itemCount)
            {
                case -1: 
                    throw new ArgumentException(referenceItem.getErrorString());
                case 0:
                    return;
                case 1:
                        // Deep-imports the node into this element's document. XmlDocument only
                        // lets a node be appended under a parent of the same owner document.
                        var clonedNode = Origin.OwnerDocument.ImportNode(referenceItem.node, true); 
                        Item = ReferencedItem = Factory.InnovatorInstance.newItem();
                        // Item's dom and node now point at the imported copy, so later edits
                        // through Item change the content under ReferenceNode directly.
                        Item.dom = Origin.OwnerDocument;
                        Item.node = (XmlElement)clonedNode; 
                        // Clears any earlier AML so the reference holds exactly this one item
                        // node, which InitReference later reads as FirstChild.
                        while (ReferenceNode.FirstChild != null)
                        {
                            ReferenceNode.RemoveChild(ReferenceNode.FirstChild);
                        }
                        ReferenceNode.AppendChild(clonedNode); 
                        SetAttribute("itemId", referenceItem.getID());
                        var isCurrent = referenceItem.getProperty("is_current");
                        ReferenceProperties["isCurrent"] = isCurrent;
                        ReferenceProperties["majorVersion"] = referenceItem.getProperty("major_rev");
                        ReferenceProperties["minorVersion"] = referenceItem.getProperty("generation");
                        ReferenceProperties["ignoreAllVersions"] = "0";
                        // For a non-current revision, asks the server for its latest version
                        // through getItemLastVersion. On an error result, latestVersionId is not
                        // written.
                        if (isCurrent != "1")
                        {
                            var latestItem = Factory.InnovatorInstance.newItem(referenceItem.getType(), "getItemLastVersion");
                            latestItem.setID(referenceItem.getID());
                            latestItem = latestItem.apply();
                            if (!latestItem.isError())
                            {
                            ReferenceProperties["latestVersionId"] = latestItem.getID();
                            }

                        }
                        // The whole ReferenceProperties dictionary is serialized on each call, so
                        // keys written earlier remain in the JSON.
                        SetExternalAttribute("referenceProperties", JsonConvert.SerializeObject(ReferenceProperties));
                    break;
                default:
                    // The message carries the actual count, for example 3, formatted
                    // culture-invariantly.
                    throw new ArgumentException("SetItem method should be passed with only one item. Current item's count in the argument: " +
                            referenceItem.getItemCount().ToString(CultureInfo.InvariantCulture));

            }
        }
    }
}
