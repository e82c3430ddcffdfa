/*
 * Checks that the item cache keys values by a list of parts and indexes them by the ids each value
 * depends on. Removing by an id drops only the values that depend on that id.
 */
using System.Collections;
using Aras.IOME;
using Xunit;

namespace Aras.Tests.IOM;

public class ItemCacheTests
{
    /// <summary>
    /// A cache value that reports the ids given to it as the ids it depends on.
    /// </summary>
    private sealed class Cached : ICacheable
    {
        private readonly string[] _ids;
        public Cached(params string[] ids) => _ids = ids;
        public string[] GetGuidsItemDependsOn() => _ids;
    }

    [Fact]
    public void ChangedItemRemovesOnlyTheValuesThatDependOnIt()
    {
        var cache = new ItemCache();
        // This value depends on IT1 and on PROP1, so it can be reached through either id.
        var itemType = new Cached("IT1", "PROP1");
        cache.SetItem(new ArrayList { "ItemType", "IT1" }, itemType);
        cache.SetItem(new ArrayList { "ItemType", "IT2" }, new Cached("IT2"));

        Assert.Same(itemType, cache.GetItem(new ArrayList { "ItemType", "IT1" }));
        Assert.Same(itemType, Assert.Single(cache.GetItemsById("PROP1")));

        // Only the IT1 entry depends on PROP1, so it is dropped and the IT2 entry stays.
        cache.Remove(new[] { "PROP1" });

        Assert.False(cache.ContainsKey(new ArrayList { "ItemType", "IT1" }));
        Assert.True(cache.ContainsKey(new ArrayList { "ItemType", "IT2" }));
        // The id index is cleared along with the entry, so IT1 no longer maps to anything.
        Assert.Null(cache.GetItemsById("IT1"));
    }
}
