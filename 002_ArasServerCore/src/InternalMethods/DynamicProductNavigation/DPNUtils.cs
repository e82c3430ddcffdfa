using Aras.IOM;

namespace Aras.Server.Core.InternalMethods.DynamicProductNavigation
{
    internal static class DPNUtils
    {
        /// <summary>
        /// Gets the query definition item for the provided configurable identifier.
        /// </summary>
        /// <param name="innovator">The innovator instance to perform the transactions.</param>
        /// <param name="qdId">The query definition's id to be queried on.</param>
        /// <returns>Item of type qry_QueryDefinition.</returns>
        internal static Item GetQueryDefinition(Innovator innovator, string qdId)
        {
            // Fetches only id and name, plus top-level references (no parent) and the query items
            // with their item type.
            Item queryDefinitionItem = innovator.newItem("qry_QueryDefinition", "get");
            queryDefinitionItem.setID(qdId);
            queryDefinitionItem.setAttribute("select", "id, name");
            Item queryRuleItem = queryDefinitionItem.createRelationship("qry_QueryReference", "get");
            queryRuleItem.setAttribute("select", "parent_ref_id, child_ref_id");
            queryRuleItem.setPropertyCondition("parent_ref_id", "is null");
            Item queryItemItem = queryDefinitionItem.createRelationship("qry_QueryItem", "get");
            queryItemItem.setAttribute("select", "ref_id, item_type(id, keyed_name, name)");

            Item returnItem = queryDefinitionItem.apply();
            return returnItem;
        }

        internal static Item GetDiscussionTemplate(Innovator innovator, string itemTypeId)
        {
            Item item = innovator.newItem("DiscussionTemplate", "get");
            item.setAttribute("levels", "2");
            item.setProperty("source_id", itemTypeId);
            item = item.apply();
            // Returns null rather than an empty result when the item type has no discussion
            // template.
            if (item.getItemCount() == 0)
            {
                return null;
            }

            return item;
        }
    }
}
