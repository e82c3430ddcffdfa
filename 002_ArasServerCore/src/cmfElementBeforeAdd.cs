/*
 * Before an element is added, fills in its tracking_mode and resolution_mode when the element is
 * bound and at least one of them is blank. One nested get query fetches the element type with its
 * binding, its content type, the content type's document life cycle states and the linked item
 * type's life cycles. A second query reads the bound item's state and classification, which picks
 * a life cycle state row. GetConfigValue then merges that row's values with the binding's.
 */
using System;
using System.Xml;
using Aras.IOM;

namespace Aras.Server.Core
{
    internal class CmfElementBeforeAdd : IInternalMethod
    {
        private const string LinkedItemTypePropertyName = "linked_item_type";

        private readonly IServerConnection _serverConnection;

        public CmfElementBeforeAdd(IServerConnection serverConnection)
        {
            _serverConnection = serverConnection;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var node = inDom.DocumentElement;
            // When neither bound_item_id nor bound_item_config_id is set, the element is unbound
            // and is left untouched.
            if (string.IsNullOrEmpty(GetProperty(node, "bound_item_id"))
             && string.IsNullOrEmpty(GetProperty(node, "bound_item_config_id")))
            {
                return;
            }

            var isTrackingModeEmpty = string.IsNullOrEmpty(GetProperty(node, "tracking_mode"));
            var isResolutionModeEmpty = string.IsNullOrEmpty(GetProperty(node, "resolution_mode"));
            // When both modes are already supplied there is nothing to fill, so no queries are
            // run.
            if (!isTrackingModeEmpty && !isResolutionModeEmpty)
            {
                return;
            }

            var innovator = new Innovator(_serverConnection);

            var elementTypeName = node.GetAttribute("type");

            var elementType = innovator.newItem("cmf_ElementType", "get");
            elementType.setProperty("name", elementTypeName);
            elementType.setAttribute("select", "id, source_id, related_id");

            var elementBinding = innovator.newItem("cmf_ElementBinding", "get");
            elementType.addRelationship(elementBinding);
            elementBinding.setAttribute("select", "tracking_mode, resolution_mode");

            var contentType = innovator.newItem("cmf_ContentType", "get");
            contentType.setAttribute("select", "id, classification, linked_item_type");
            // linked_item_type is requested as an ItemType carrying its life cycle relationships,
            // so GetStartState can later find start states in the same result.
            contentType.setPropertyItem(LinkedItemTypePropertyName, GetStartStateForItemTypeQuery(innovator));

            elementType.setPropertyItem("source_id", contentType);

            var documentLifeCycleState = innovator.newItem("cmf_DocumentLifeCycleState", "get");
            contentType.addRelationship(documentLifeCycleState);
            documentLifeCycleState.setAttribute("select", "life_cycle_state_id, tracking_mode, resolution_mode");

            var elementTypeResult = elementType.apply();
            // A failed query aborts the add by throwing with the server's error text.
            if (elementTypeResult.isError())
            {
                throw new InnovatorDatabaseException(elementTypeResult.getErrorString());
            }

            var elementBindings = elementTypeResult.getRelationships("cmf_ElementBinding");
            // With no binding for this element type, the modes stay blank.
            if (elementBindings.getItemCount() == 0)
            {
                return;
            }

            // Only the first binding is used if several come back.
            var elementBindingConfig = elementBindings.getItemByIndex(0);

            var resultContentType = elementTypeResult.getPropertyItem("source_id");
            var linkedItemTypeName = resultContentType.getPropertyAttribute(LinkedItemTypePropertyName, "name");

            var boundItem = innovator.newItem(linkedItemTypeName, "get");
            // The bound item is looked up by the node's source_id, under the item type named on
            // the content type's linked_item_type.
            boundItem.setID(GetProperty(node, "source_id"));
            boundItem.setAttribute("select", "current_state, classification");

            var boundItemResult = boundItem.apply();
            if (boundItemResult.isError())
            {
                throw new InnovatorDatabaseException(boundItemResult.getErrorString());
            }

            var currentState = boundItemResult.getProperty("current_state");
            // An item with no current state falls back to the start state of the life cycle map
            // whose class_path matches its classification. If none matches, the state stays null,
            // no life cycle row is found, and only the binding values are used.
            if (string.IsNullOrEmpty(currentState))
            {
                var classification = boundItemResult.getProperty("classification");
                currentState = GetStartState(elementTypeResult, classification);
            }

            var currentLifeCycleConfig = GetDocumentLifeCycleState(resultContentType, currentState);
            // Only blank modes are filled, so a value sent in the request is kept.
            if (isTrackingModeEmpty)
            {
                var trackingMode = GetConfigValue(currentLifeCycleConfig, elementBindingConfig, "tracking_mode");
                XmlItem.SetItemProperty(node, "tracking_mode", trackingMode);
            }

            if (isResolutionModeEmpty)
            {
                var resolutionMode = GetConfigValue(currentLifeCycleConfig, elementBindingConfig, "resolution_mode");
                XmlItem.SetItemProperty(node, "resolution_mode", resolutionMode);
            }
        }

        private static string GetStartState(Item contentType, string classification)
        {
            // Searches the whole result document for Life Cycle Map items under ItemType Life
            // Cycle rows whose class_path equals the classification text.
            var xpath = $"//Item[@type='ItemType']/Relationships/Item[@type='ItemType Life Cycle' and class_path='{classification}']/related_id/Item[@type='Life Cycle Map']";
            var itemTypeLifeCycles = contentType.getItemsByXPath(xpath);
            return itemTypeLifeCycles != null && itemTypeLifeCycles.getItemCount() != 0
              ? itemTypeLifeCycles.getProperty("start_state")
              : null;
        }

        private static Item GetStartStateForItemTypeQuery(Innovator innovator)
        {
            var itemType = innovator.newItem("ItemType", "get");

            var lifeCycle = innovator.newItem("ItemType Life Cycle", "get");

            var lifeCycleMap = innovator.newItem("Life Cycle Map", "get");
            lifeCycleMap.setAttribute("select", "start_state");

            lifeCycle.setAttribute("select", "related_id, class_path");
            lifeCycle.setPropertyItem("related_id", lifeCycleMap);

            itemType.setAttribute("select", "id");
            itemType.addRelationship(lifeCycle);

            return itemType;
        }

        /// <summary>
        /// Merges the life cycle and binding values. The binding value wins when there is no life
        /// cycle row or the row's value is blank. A binding value starting with Hard also wins
        /// unless the life cycle value starts with Force. Otherwise the life cycle value is
        /// returned with every Force removed. Example: binding HardX with life cycle Y gives HardX,
        /// binding HardX with ForceY gives Y, and binding SoftX with Y gives Y.
        /// </summary>
        private static string GetConfigValue(Item currentLifeCycleConfig, Item elementBindingConfig, string propertyName)
        {
            if (currentLifeCycleConfig == null)
            {
                return elementBindingConfig.getProperty(propertyName);
            }

            var lifeCycleConfigValue = currentLifeCycleConfig.getProperty(propertyName);
            var bindingConfigValue = elementBindingConfig.getProperty(propertyName);

            if (string.IsNullOrEmpty(lifeCycleConfigValue))
            {
                return bindingConfigValue;
            }

            if (!string.IsNullOrEmpty(bindingConfigValue)
              && bindingConfigValue.StartsWith("Hard", StringComparison.Ordinal)
              && lifeCycleConfigValue.IndexOf("Force", StringComparison.Ordinal) != 0)
            {
                return bindingConfigValue;
            }

            return lifeCycleConfigValue.Replace("Force", string.Empty);
        }

        /// <summary>
        /// Returns the content type's document life cycle state whose life_cycle_state_id equals
        /// the given state id, or null for a blank state or no match.
        /// </summary>
        private static Item GetDocumentLifeCycleState(Item contentType, string currentState)
        {
            if (string.IsNullOrEmpty(currentState))
            {
                return null;
            }

            var cmfDocumentStates = contentType.getRelationships("cmf_DocumentLifeCycleState");

            var statesCount = cmfDocumentStates.getItemCount();
            for (var i = 0; i < statesCount; ++i)
            {
                var documentLifeCycleState = cmfDocumentStates.getItemByIndex(i);
                if (documentLifeCycleState.getProperty("life_cycle_state_id") == currentState)
                {
                    return documentLifeCycleState;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the value of a child property element of the item node through
        /// BaseXml.GetNodeElement.
        /// </summary>
        private static string GetProperty(XmlElement node, string property)
        {
            return BaseXml.GetNodeElement(node, property);
        }
    }
}
