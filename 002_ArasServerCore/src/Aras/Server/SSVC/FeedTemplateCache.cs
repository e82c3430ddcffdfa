/*
 * Caches feed lists per classification and item type id, and records for each item type name
 * whether it has a discussion template. Entries are only added, never replaced or removed; adding
 * a key a second time throws from Dictionary.Add.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Aras.Server.SSVC
{
    internal class FeedTemplateCache
    {
        /// <summary>
        /// GetFeeds returns null both for a missing key and for a stored null list.
        /// </summary>
        private readonly IDictionary<Key, XmlNodeList> _feedCache;
        /// <summary>
        /// Answers stored by type name, consulted only when no cached feed key has the item type
        /// id.
        /// </summary>
        private readonly IDictionary<string, bool> _existingFeedCache;

        #region Types

        internal class Key
        {
            #region Constructors

            internal Key(string classification, string itemTypeId)
            {
                Classification = classification;
                ItemTypeId = itemTypeId;
            }

            #endregion

            #region Properties

            internal string Classification { get; }
            internal string ItemTypeId { get; }

            #endregion

            #region Private methods

            private static int GetHashCode(string parameter)
            {
                // A null part hashes to 0, so a key with both parts null has a hash of 0.
                return parameter == null ? 0 : parameter.GetHashCode();
            }

            #endregion

            #region Inherited Members

            public override int GetHashCode()
            {
                // XOR makes swapped pairs collide, such as ('A','B') and ('B','A'), but Equals
                // still tells them apart.
                return GetHashCode(Classification) ^ GetHashCode(ItemTypeId);
            }

            public override bool Equals(object obj)
            {
                var key = obj as Key;
                // String == compares by value, so two keys built separately with equal parts
                // match.
                return key == null ? false : key.Classification == Classification && key.ItemTypeId == ItemTypeId;
            }

            #endregion Inherited Members
        }
        #endregion Types

        #region Constructors

        internal FeedTemplateCache()
        {
            _feedCache = new Dictionary<Key, XmlNodeList>();
            _existingFeedCache = new Dictionary<string, bool>();
        }

        #endregion Constructors

        internal XmlNodeList GetFeeds(string classification, string itemTypeId)
        {
            var key = new Key(classification, itemTypeId);
            return _feedCache.ContainsKey(key) ? _feedCache[key] : null;
        }

        internal void AddFeeds(XmlNodeList feeds, string classification, string itemTypeId)
        {
            var key = new Key(classification, itemTypeId);
            _feedCache.Add(key, feeds);
        }

        internal void AddItemTypeWhichHaveDiscussionTemplate(string typeName, bool isExistence)
        {
            _existingFeedCache.Add(typeName, isExistence);
        }

        internal bool? DoesItemTypeHaveDiscussionTemplate(string typeName, string itemTypeId)
        {
            // Any cached feed entry for the item type id answers true, whatever its
            // classification, found by a linear scan; otherwise the name map answers, and null
            // means unknown.
            if (!string.IsNullOrEmpty(itemTypeId) && _feedCache.Any(val => val.Key.ItemTypeId == itemTypeId))
            {
                return true;
            }

            if (_existingFeedCache.ContainsKey(typeName))
                return _existingFeedCache[typeName];

            return null;
        }
    }
}
