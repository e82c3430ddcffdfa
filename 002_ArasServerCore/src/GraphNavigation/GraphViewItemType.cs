/*
 * Holds an item type allowed in a graph view together with its entry node definition, which is
 * null when none is set.
 */
namespace Aras.Server.Core.GraphNavigation
{

    internal class GraphViewItemType
    {
        public ItemTypeInfo ItemType { get; }
        public GraphNodeDefinition NodeDefinition { get; }

        public GraphViewItemType(ItemTypeInfo itemType, GraphNodeDefinition nodeDefinition)
        {
            ItemType = itemType;
            NodeDefinition = nodeDefinition;
        }
    }
}
