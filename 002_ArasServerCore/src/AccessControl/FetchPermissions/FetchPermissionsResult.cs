/*
 * Holds the per-item result of a permissions fetch: one entry per item id, each with a set of user
 * ids. The entries are kept in a SortedDictionary, so enumeration follows key order.
 */
namespace Aras.Server.Core.AccessControl.FetchPermissions
{
	using System.Collections;
	using System.Collections.Generic;

	/// <summary>
	/// Represent result data for <see cref="IFetchPermissionsService"/>.
	/// Contains data in for each passed element with permissions info.
	/// </summary>
	internal class FetchPermissionsResult : IReadOnlyCollection<FetchPermissionsResultItem>
	{
		public int Count => _items.Count;
		internal IEnumerable<string> ItemIds => _items.Keys;

		/// <summary>
		/// Keys are item ids; Count, ItemIds and the enumerator all read from this one dictionary.
		/// </summary>
		private readonly SortedDictionary<string, FetchPermissionsResultItem> _items = new SortedDictionary<string, FetchPermissionsResultItem>();

		internal FetchPermissionsResultItem GetOrAddItem(string itemId)
		{
			// Repeated calls with one id return the same entry, so callers can union users into it
			// from several rows or sources.
			if (!_items.TryGetValue(itemId, out var getItem))
			{
				getItem = new FetchPermissionsResultItem(itemId);
				_items[itemId] = getItem;
			}
			return getItem;
		}

		public IEnumerator<FetchPermissionsResultItem> GetEnumerator()
		{
			return _items.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	internal class FetchPermissionsResultItem
	{
		internal string ItemId { get; }
		internal ISet<string> UserIds { get; }

		public FetchPermissionsResultItem(string itemId)
		{
			ItemId = itemId;
			// Starts empty; the HashSet drops duplicate user ids added by repeated UnionWith
			// calls.
			UserIds = new HashSet<string>();
		}
	}
}
