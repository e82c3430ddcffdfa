/*
 * Base for after-promote and after-reset-lifecycle handlers that act when items reach a life cycle
 * state. Main looks up the content type linked to the event's item type and reads, for each
 * document life cycle state, a setting column named by the subclass. It also collects the
 * generated item types of element types that have exactly one binding. Items whose new state has a
 * non-empty setting are grouped by that setting value, and OnPromoteToStateWithSetting runs once
 * per group.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

namespace Aras.Server.Core
{
    internal abstract class CmfPromoteHandler : IInternalMethod
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly IServerConnection _serverConnection;

        /// <summary>
        /// Names the cmf_DocumentLifeCycleState column whose per-state value decides what a
        /// promotion does; the column is added to the select list.
        /// </summary>
        protected abstract string GetSettingFieldName();

        protected abstract void OnPromoteToStateWithSetting(string stateSetting, List<string> idlist, Dictionary<string, ItemTypeInfo> boundItemTypes);

        internal CmfPromoteHandler(ICacheItemType cacheItemType, IServerConnection serverConnection)
        {
            _cacheItemType = cacheItemType;
            _serverConnection = serverConnection;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var innovator = new Innovator(_serverConnection);

            var settingFieldName = GetSettingFieldName();

            // The item type is resolved by name from the root Item's type attribute, and its id
            // becomes the content type filter.
            var dbType = _cacheItemType.GetItemType(CriteriaType.Name, inDom.DocumentElement.GetAttribute("type"));

            var contentType = innovator.newItem("cmf_ContentType", "get");
            var elementType = innovator.newItem("cmf_ElementType", "get");
            var elementBinding = innovator.newItem("cmf_ElementBinding", "get");
            var documentType = innovator.newItem("cmf_DocumentLifeCycleState", "get");
            contentType.addRelationship(elementType);
            contentType.addRelationship(documentType);
            elementType.addRelationship(elementBinding);

            contentType.setAttribute("select", "id");
            elementType.setAttribute("select", "id, generated_type");
            elementBinding.setAttribute("select", "tracking_mode");
            documentType.setAttribute("select", "life_cycle_state_id, " + settingFieldName);

            contentType.setProperty("linked_item_type", dbType.Id);

            contentType = contentType.apply();

            var stateSettings = new Dictionary<string, string>();
            var relationships = contentType.getRelationships("cmf_DocumentLifeCycleState");
            for (int i = 0; i < relationships.getItemCount(); i++)
            {
                var state = relationships.getItemByIndex(i);
                // stateSettings maps each state id to its setting value; a later row with the same
                // state id overwrites an earlier one.
                stateSettings[state.getProperty("life_cycle_state_id")] = state.getProperty(settingFieldName);
            }

            var boundItemTypes = new Dictionary<string, ItemTypeInfo>();
            var elementTypes = contentType.getRelationships("cmf_ElementType");
            for (int i = 0; i < elementTypes.getItemCount(); i++)
            {
                var relatedElementType = elementTypes.getItemByIndex(i);
                // Only element types with exactly one binding count; generated_type names the item
                // type, and a repeated name keeps the last lookup.
                if (relatedElementType.getRelationships("cmf_ElementBinding").getItemCount() == 1)
                {
                    var itemTypeName = relatedElementType.getProperty("generated_type");
                    boundItemTypes[itemTypeName] = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
                }
            }

            // Any event data that is not promote event args is cast to reset args, so any other
            // type throws InvalidCastException.
            if (eventData is OnAfterPromoteEventArgs promoteEvent)
            {
                foreach (var stateToIdList in GetTransitionItemsForPromoteEvent(stateSettings, promoteEvent))
                {
                    var stateSetting = stateToIdList.Key;
                    var idlist = stateToIdList.Value;
                    OnPromoteToStateWithSetting(stateSetting, idlist, boundItemTypes);
                }
            }
            else
            {
                var resetEventArgs = (OnAfterResetLifecycleEventArgs)eventData;
                foreach (var stateToIdList in GetTransitionItemsForResetLifecycleEvent(stateSettings, resetEventArgs))
                {
                    var stateSetting = stateToIdList.Key;
                    var idlist = stateToIdList.Value;
                    OnPromoteToStateWithSetting(stateSetting, idlist, boundItemTypes);
                }
            }
        }

        /// <summary>
        /// Groups transitioned item ids by the setting of their target state, skipping states that
        /// are missing from the map or have blank settings. Example: items A and B going to state
        /// S1 with setting Hard and item C going to S2 with no setting give {Hard: [A, B]}.
        /// </summary>
        private static Dictionary<string, List<string>> GetTransitionItemsForPromoteEvent(Dictionary<string, string> stateSettings, OnAfterPromoteEventArgs eventArgs)
        {
            var result = new Dictionary<string, List<string>>();
            foreach (var kvp in eventArgs.ItemTransitions)
            {
                var stateId = kvp.Value.ToState.Id;
                string tracking;
                if (!stateSettings.TryGetValue(stateId, out tracking) || string.IsNullOrEmpty(tracking))
                {
                    continue;
                }

                List<string> items;
                if (!result.TryGetValue(tracking, out items))
                {
                    result[tracking] = items = new List<string>();
                }
                items.Add(kvp.Key);
            }
            return result;
        }

        /// <summary>
        /// Uses the same grouping as for promotion, keyed by each item's new life cycle state id
        /// after the reset.
        /// </summary>
        private static Dictionary<string, List<string>> GetTransitionItemsForResetLifecycleEvent(Dictionary<string, string> stateSettings, OnAfterResetLifecycleEventArgs eventArgs)
        {
            var result = new Dictionary<string, List<string>>();
            foreach (var kvp in eventArgs.ItemResetInfoDict)
            {
                var stateId = kvp.Value.NewLifecycleStateId;
                string tracking;
                if (!stateSettings.TryGetValue(stateId, out tracking) || string.IsNullOrEmpty(tracking))
                {
                    continue;
                }

                List<string> items;
                if (!result.TryGetValue(tracking, out items))
                {
                    result[tracking] = items = new List<string>();
                }
                items.Add(kvp.Key);
            }
            return result;
        }
    }
}
