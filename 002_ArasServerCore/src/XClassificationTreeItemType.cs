/*
 * Holds one row linking a classification tree to an item type: the row's own id, the tree id and
 * the item type id.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class XClassificationTreeItemType
    {
        internal string ItemTypeId { get; }
        internal string Id { get; }
        internal string TreeId { get; }

        /// <summary>
        /// The row's source_id becomes TreeId and related_id becomes ItemTypeId, which matches the
        /// constructor's parameter order.
        /// </summary>
        internal static XClassificationTreeItemType Create(IInnovatorDataSet rs)
        {
            var id = (string)rs["id"]!;
            var sourceId = (string)rs["source_id"]!;
            var relatedId = (string)rs["related_id"]!;

            return new XClassificationTreeItemType(
                id,
                sourceId,
                relatedId
            );
        }

        internal XClassificationTreeItemType(
            string id,
            string treeId,
            string itemTypeId)
        {
            Id = id;
            TreeId = treeId;
            ItemTypeId = itemTypeId;
        }
    }
}
