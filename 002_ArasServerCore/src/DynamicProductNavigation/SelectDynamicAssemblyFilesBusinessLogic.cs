/*
 * Produces virtual File items that let a client open each dynamic view definition of one item in a
 * viewer. ParseDynamicAssemblyFiles must run first. It reads the item's id and type from the
 * request node and fetches its flags, keyed name and itemtype through the data layer. It stores
 * the last two in fields that GatherDataFromDynamicViewDefinition and GetDynamicAssemblyFile read
 * afterwards. Definitions are then queried by that item type, and each valid one becomes a File
 * item linked to a single viewer.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

namespace Aras.Server.Core.DynamicProductNavigation
{
    internal class SelectDynamicAssemblyFilesBusinessLogic : ISelectDynamicAssemblyFilesBusinessLogic
    {
        /// <summary>
        /// Request node whose item_id and item_type_name are read again by both
        /// ParseDynamicAssemblyFiles and GetDynamicAssemblyFile.
        /// </summary>
        private readonly XmlElement _item;
        /// <summary>
        /// Set only inside ParseDynamicAssemblyFiles; calling the other public methods first leaves
        /// these null in the definition query and the built File items.
        /// </summary>
        private string _itemTypeId;
        private string _itemKeyedName;
        private readonly Innovator _innovator;

        private IDynamicProductNavigationDataLayer _dynamicModelDataLayer { get; }

        internal SelectDynamicAssemblyFilesBusinessLogic(
            Innovator innovator,
            XmlElement item,
            IDynamicProductNavigationDataLayer dataLayer)
        {
            _item = item;
            _innovator = innovator;
            _dynamicModelDataLayer = dataLayer;
        }

        public IEnumerable<Item> ParseDynamicAssemblyFiles()
        {
            _innovator.ConsumeLicense("Aras.SecureSocial");

            string itemId = XmlItem.GetItemProperty(_item, "item_id");
            string itemTypeName = XmlItem.GetItemProperty(_item, "item_type_name");

            // The interpolation yields the string "dynamic_enabled,streaming_enabled,keyed_name".
            string selectRequestString = $"dynamic_enabled{","}streaming_enabled{","}keyed_name";
            Item result = _dynamicModelDataLayer.GetItem("id", itemId, itemTypeName, selectRequestString);

            string dynamicEnabledProperty = result.getProperty("dynamic_enabled");
            string streamingEnabledProperty = result.getProperty("streaming_enabled");

            _itemTypeId = result.getProperty("itemtype");
            _itemKeyedName = result.getProperty("keyed_name");

            // Only CAD items are filtered here: a CAD item with neither flag equal to "1" returns
            // null rather than an empty list, while any other type continues whatever its flags.
            // For example, CAD with streaming "0" and dynamic "1" continues.
            if (itemTypeName == "CAD" && streamingEnabledProperty != "1" && dynamicEnabledProperty != "1")
            {
                return null;
            }

            IEnumerable<ThreeDViewDefinitionData> definitionDataList = GatherDataFromDynamicViewDefinition();
            return GetDynamicAssemblyFiles(definitionDataList);
        }

        public IEnumerable<Item> GetDynamicAssemblyFiles(IEnumerable<ThreeDViewDefinitionData> definitionDataList)
        {
            var dynamicAssemblyFiles = new List<Item>();

            // The viewer is looked up once and shared by every File built below; the data layer
            // throws if that get fails.
            Item viewer = _dynamicModelDataLayer.GetItem("name", "Dynamic HOOPS Viewer", "Viewer", null);

            foreach (ThreeDViewDefinitionData definitionData in definitionDataList)
            {
                // Invalid definitions come back null and are dropped, so the list holds only
                // definitions that have a tree grid view definition id.
                Item dynamicAssemblyFile = GetDynamicAssemblyFile(definitionData, viewer);
                if (dynamicAssemblyFile != null)
                {
                    dynamicAssemblyFiles.Add(dynamicAssemblyFile);
                }
            }

            return dynamicAssemblyFiles;
        }

        public Item GetDynamicAssemblyFile(ThreeDViewDefinitionData definitionData, Item dynViewer)
        {
            Item dynamicAssemblyFile = null;

            string itemId = XmlItem.GetItemProperty(_item, "item_id");
            string itemTypeName = XmlItem.GetItemProperty(_item, "item_type_name");

            if (definitionData.IsValid)
            {
                dynamicAssemblyFile = _innovator.newItem("File");

                // One definition id fills the File id, filename, dvd_id and both file selector
                // attributes, while the markup holder attributes describe the item from the
                // request.
                dynamicAssemblyFile.setID(definitionData.DynamicViewDefinitionId);
                dynamicAssemblyFile.setProperty("filename", definitionData.DynamicViewDefinitionId);
                dynamicAssemblyFile.setProperty("tgvd_id", definitionData.TreeGridViewDefinitionId);
                dynamicAssemblyFile.setProperty("dvd_id", definitionData.DynamicViewDefinitionId);
                dynamicAssemblyFile.setProperty("dvd_name", definitionData.DynamicViewDefinitionName);
                dynamicAssemblyFile.setProperty("item_keyed_name", _itemKeyedName);

                dynamicAssemblyFile.setAttribute("markup_holder_id", itemId);
                dynamicAssemblyFile.setAttribute("markup_holder_config_id", _itemTypeId);
                dynamicAssemblyFile.setAttribute("markup_holder_keyed_name", _itemKeyedName);
                dynamicAssemblyFile.setAttribute("markup_holder_itemtype_name", itemTypeName);

                dynamicAssemblyFile.setAttribute("file_selector_id", definitionData.DynamicViewDefinitionId);
                dynamicAssemblyFile.setAttribute("file_selector_type_id", definitionData.DynamicViewDefinitionId);
                dynamicAssemblyFile.setProperty("tooltip", string.Empty);

                // The file type carries a View With relationship whose related item is the shared
                // viewer.
                Item fileType = _innovator.newItem("FileType");
                Item viewWith = _innovator.newItem("View With");

                fileType.addRelationship(viewWith);
                viewWith.setRelatedItem(dynViewer);
                dynamicAssemblyFile.setPropertyItem("file_type", fileType);
            }

            return dynamicAssemblyFile;
        }

        internal IEnumerable<ThreeDViewDefinitionData> GatherDataFromDynamicViewDefinition()
        {
            var result = new List<ThreeDViewDefinitionData>();

            Item query = _innovator.newItem("DynamicViewDefinition", "get");
            query.setProperty("item_type", _itemTypeId);

            Item dynamicViewDefinitionItems = query.apply();

            // The XPath accepts Envelope and Body either in the SOAP namespace or with no
            // namespace, and matches the Item children of Result. A response without Result items
            // yields no nodes and therefore an empty list.
            XmlNodeList nodeList = dynamicViewDefinitionItems.dom.SelectNodes("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item");
            if (nodeList.Count > 0)
            {
                foreach (XmlElement elem in nodeList)
                {
                    ThreeDViewDefinitionData data = new ThreeDViewDefinitionData();
                    data.TreeGridViewDefinitionId = XmlItem.GetItemProperty(elem, "tgvd");
                    data.DynamicViewDefinitionId = XmlItem.GetItemProperty(elem, "id");
                    data.DynamicViewDefinitionName = XmlItem.GetItemProperty(elem, "name");
                    result.Add(data);
                }
            }

            return result;
        }
    }
}
