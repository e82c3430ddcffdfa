/*
 * Immutable holder for a query item's reference id, alias and item type id, all set once by the
 * internal constructor.
 */
namespace Aras.Server.Core.QueryBuilder
{
	public sealed class QueryItem
	{
		internal QueryItem(string refId, string alias, string itemTypeId)
		{
			RefId = refId;
			Alias = alias;
			ItemTypeId = itemTypeId;
		}

		public string RefId { get; }
		public string Alias { get; }
		public string ItemTypeId { get; }
	}
}
