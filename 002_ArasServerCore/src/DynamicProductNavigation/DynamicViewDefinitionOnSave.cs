/*
 * Runs when a dynamic view definition is saved. From the request item it follows its tree grid
 * view definition to a query definition and finds the item type the query's reference points at.
 * It requires that type to have a discussion template, and registers the type as a Morphae of
 * SVTargetItemType if it is missing there. It then writes the type's id into the request's
 * item_type property. Both helpers read the cached SVTargetItemType description, and the
 * registration goes through a server apply.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core.InternalMethods.DynamicProductNavigation;

namespace Aras.Server.Core.DynamicProductNavigation
{
    /// <summary>
    /// Set the "item_type" property of the Dynamic View Definition item that will be saved.
    /// </summary>
    internal class DynamicViewDefinitionOnSave : IInternalMethod
    {
        private readonly Innovator _innovator;
        private readonly Abstractions.Internal.IErrorLookup _errorLookup;
        private readonly ICacheItemType _cacheItemType;

        public DynamicViewDefinitionOnSave(
            IServerConnection serverConnection,
            Abstractions.Internal.IErrorLookup errorLookup,
            ICacheItemType cacheItemType)
        {
            _errorLookup = errorLookup;
            _cacheItemType = cacheItemType;
            _innovator = new Innovator(serverConnection);
        }

        void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            XmlElement item = Soap.GetNotNullRequestItem(inDom, _errorLookup);

            // Pointing the Item at inDom and the request node makes the setProperty call at the
            // end write into the incoming request node itself.
            Item dynamicViewDefinition = _innovator.newItem();
            dynamicViewDefinition.dom = inDom;
            dynamicViewDefinition.node = item;

            Item treeGridViewDefinition = _innovator.newItem("rb_TreeGridViewDefinition", "get");
            treeGridViewDefinition.setProperty("id", dynamicViewDefinition.getProperty("tgvd"));
            Item treeGridViewDefinitionQueryDefinition = treeGridViewDefinition.apply();
            string queryDefinition = treeGridViewDefinitionQueryDefinition.getProperty("query_definition");

            Item query = DPNUtils.GetQueryDefinition(_innovator, queryDefinition);

            // The query reference's child_ref_id selects the qry_QueryItem whose ref_id matches;
            // that item's nested item_type Item supplies the id and name used below.
            Item qryQueryReference = query.getItemsByXPath("Relationships/Item[@type=\"qry_QueryReference\"]");
            Item qryQueryItemType = query.getItemsByXPath($"Relationships/Item[@type=\"qry_QueryItem\" and ref_id=\"{qryQueryReference.getProperty("child_ref_id")}\"]/item_type/Item");
            string itemTypeId = qryQueryItemType.getProperty("id");
            string itemTypeName = qryQueryItemType.getProperty("name");

            Item discussionTemplate = DPNUtils.GetDiscussionTemplate(_innovator, itemTypeId);
            // A null template raises the error before any Morphae change is made, so an item type
            // without a template is never added.
            if (discussionTemplate == null)
            {
                throw new InnovatorServerException(_errorLookup.Lookup("dpn_ItemTypeIsNotSSVCEnabled"));
            }

            if (!IsItemTypeExistsInPolySources(itemTypeId))
            {
                AddNewItemTypeToPolySources(itemTypeId);
            }

            dynamicViewDefinition.setProperty("item_type", itemTypeId);
        }

        internal bool IsItemTypeExistsInPolySources(string itemTypeId)
        {
            ItemTypeInfo innovationAdapterItemType =
                _cacheItemType.GetItemType(CriteriaType.Name, "SVTargetItemType");

            // Membership test over the cached MorphaeRelatedIds; for example, with ids {A, B} and
            // itemTypeId B it returns true.
            HashSet<string> existingIds = new HashSet<string>(innovationAdapterItemType.MorphaeRelatedIds);
            return existingIds.Contains(itemTypeId);
        }

        internal Item AddNewItemTypeToPolySources(string itemTypeId)
        {
            ItemTypeInfo innovationAdapterItemType = _cacheItemType.GetItemType(CriteriaType.Name, "SVTargetItemType");

            // Builds an ItemType edit on the SVTargetItemType id with one Morphae add relationship
            // whose related_id is the given type, and returns whatever apply returns.
            Item innovationAdapterItemTypeEdit = _innovator.newItem("ItemType", "edit");
            innovationAdapterItemTypeEdit.setID(innovationAdapterItemType.Id);

            Item morphae = innovationAdapterItemTypeEdit.newItem("Morphae", "add");
            morphae.setProperty("related_id", itemTypeId);
            innovationAdapterItemTypeEdit.addRelationship(morphae);

            return innovationAdapterItemTypeEdit.apply();
        }
    }
}
