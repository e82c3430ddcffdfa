/*
 * Collects per-item user sets keyed by item id in a sorted dictionary, so enumeration returns the
 * entries ordered by id under the default string comparer.
 */
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
	internal class FetchPermissionsResult : IReadOnlyCollection<FetchPermissionsResultItem>
	{
		private readonly SortedDictionary<string, FetchPermissionsResultItem> _items =
			new SortedDictionary<string, FetchPermissionsResultItem>();

		public int Count => _items.Count;

		internal IEnumerable<string> ItemIds => _items.Keys;

		/// <summary>
		/// A repeated id returns the existing entry, so callers keep unioning into one set. A null
		/// id throws ArgumentNullException.
		/// </summary>
		internal FetchPermissionsResultItem GetOrAddItem(string itemId)
		{
			if (!_items.TryGetValue(itemId, out var result))
			{
				result = new FetchPermissionsResultItem(itemId);
				_items[itemId] = result;
			}

			return result;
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
}
