/*
 * Extension methods that run bulk server actions on lists of item contexts: delete, promote, lock,
 * unlock, update, version and copy. Most of them split the list with InvokeActionByGroup, usually
 * by item type, and send one request per group. That request carries the comma-joined ids in the
 * "idlist" attribute and is checked with ItemContext.AssertItem. Version and Copy instead work
 * item by item. ApplyUpdate also works per item, after grouping by type and property values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core
{
    /// <exclude/>
    internal static class ItemContextGroupOperations
    {
        #region Delete(s)

        /// <summary>
        /// Deletes the matching relationships on the server first, grouped by type. Only then does
        /// it detach each one from its source item and from the collection. If a server delete
        /// fails, the exception leaves the local collection unchanged.
        /// </summary>
        public static void Delete<TRelationship, TSource>(this RelationshipItemCollection<TRelationship, TSource> items, Func<TRelationship, bool> predicate)
         where TRelationship : RelationshipItemContext<TSource>, new()
         where TSource : ItemContext, new()
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }
            // ToList snapshots the matches, so the Remove calls below do not modify the collection
            // while it is being enumerated.
            var relationshipItems = items.Where(predicate).Select(item => item).ToList();
            InvokeActionByGroup(relationshipItems, item => item.Type, groupItems => DeleteImpl(groupItems));
            foreach (var item in relationshipItems)
            {
                item.SourceID.Item.removeRelationship(item.Item);
                items.Remove(item);
            }
        }

        public static void Delete<TSource>(this IList<TSource> items) where TSource : ItemContext
        {
            InvokeActionByGroup(items, item => item.Type, groupItems => DeleteImpl(groupItems));
        }

        /// <summary>
        /// Sends one "delete" request for the whole group, using the first item's type and context.
        /// For example, ids A and B give idlist "A,B". An empty group sends nothing.
        /// </summary>
        private static void DeleteImpl<TSource>(this IList<TSource> items) where TSource : ItemContext
        {
            if (items.Count == 0)
            {
                return;
            }
            string[] idlist = items.Select(item => item.ID).ToArray();
            var first = items.First();
            var itemType = first.Type;
            var request = first.Context.Innovator.newItem(itemType, "delete");
            string value = string.Join(",", idlist);
            request.setAttribute("idlist", value);
            ItemContext.AssertItem(request.apply());
        }
        #endregion

        #region  Promote(s)
        /// <summary>
        /// Promotes each type group to nextStatus with a single promote request per group.
        /// </summary>
        public static void Promote<TSource>(this IList<TSource> items, string nextStatus) where TSource : ItemContext
        {
            InvokeActionByGroup(items, item => item.Type, groupItems => PromoteImpl(groupItems, nextStatus));
        }
        #endregion

        #region Version(s)
        public static IList<TSource> Version<TSource>(this IList<TSource> items) where TSource : ItemContext, new()
        {
            return Version(items, initialize: (sourceItem, versionItem) => { });
        }

        /// <summary>
        /// Versions each item on its own, so initialize can fill every new version from its source.
        /// The result keeps input order: each new item goes to the index recorded for its source's
        /// ID. Duplicate or null IDs make ToDictionary throw before any item is versioned.
        /// </summary>
        public static IList<TSource> Version<TSource>(this IList<TSource> items, Action<TSource, TSource> initialize) where TSource : ItemContext, new()
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }
            var newArray = new TSource[items.Count];
            // For example, items with IDs X and Y give the map {X: 0, Y: 1}.
            var itemToIndexDictionary = items
                .Select((templateItem, index) => index)
                .ToDictionary(index => items[index].ID);

            foreach (var sourceItem in items)
            {
                var newItemContext = sourceItem.Version(initialize);
                int index = itemToIndexDictionary[sourceItem.ID];
                newArray[index] = newItemContext;
            }
            return newArray.ToList();
        }
        #endregion

        #region Unlock(s)

        public static void Unlock<TSource>(this IList<TSource> items) where TSource : ItemContext
        {
            InvokeActionByGroup(items, item => item.Type, groupItems => UnlockImpl(groupItems));
        }

        public static void Lock<TSource>(this IList<TSource> items) where TSource : ItemContext
        {
            InvokeActionByGroup(items, item => item.Type, groupItems => LockImpl(groupItems));
        }

        /// <summary>
        /// Recursively splits the list by the value of each named property in turn, one property
        /// per depth. Once every property is used, it sends one "update" for the whole leaf group
        /// by idlist, taking the values from the first item. All items in a leaf share those
        /// values, so taking them from the first item is correct.
        /// </summary>
        private static void GroupByMany<TSource>(this IList<TSource> items, string[] updateParameterNames, int paramIndex)
         where TSource : ItemContext
        {
            if (paramIndex < updateParameterNames.Length)
            {
                // A missing property reads as empty, so items without the property group together
                // with items whose value is empty.
                var groups = items.GroupBy(
                    item => item.Item.getProperty(updateParameterNames[paramIndex], string.Empty),
                    item => item);

                foreach (var group in groups)
                {
                    var groupItems = group.ToList();
                    groupItems.GroupByMany(updateParameterNames, paramIndex + 1);
                }
                return;
            }
            string[] idlist = items.Select(item => item.ID).ToArray();
            var first = items.First();
            var request = first.Context.Innovator.newItem(first.Type);
            string values = string.Join(",", idlist);
            request.setAttribute("idlist", values);
            request.setAttribute("version", "0");
            request.setAttribute("doGetItem", "0");

            foreach (var namePropertyItem in updateParameterNames)
            {
                request.setProperty(namePropertyItem, items.First().Item.getProperty(namePropertyItem, string.Empty));
            }
            ItemContext.AssertItem(request.apply("update"));
        }

        #endregion

        #region  ApplyUpdate(s)

        /// <summary>
        /// Updates the named properties on every item. Items that share a type and all values form
        /// one group, so each group's items can copy their values from the group's first item.
        /// </summary>
        public static void ApplyUpdate<TSource>(this IList<TSource> items, params string[] updateParameterNames)
            where TSource : ItemContext
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            if (!items.Any())
            {
                return;
            }

            // The group key joins the item type and the values, each prefixed by its length, so
            // only items of one type with equal values share a group.
            InvokeActionByGroup(items
                , item =>
                {
                    // A null type becomes empty, so it shares a key with items whose type is
                    // empty.
                    var itemType = item.Type ?? string.Empty;
                    var sum = itemType.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + itemType;
                    foreach (var namePropertyItem in updateParameterNames)
                    {
                        var propValue = item.Item.getProperty(namePropertyItem, string.Empty);
                        // For example, values "ab" and "c" give the part "2:ab1:c".
                        sum += propValue.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + propValue;
                    }
                    return sum;
                }
                , groupItems => ApplyUpdateImpl(groupItems, updateParameterNames));
        }

        /// <summary>
        /// Unlike the other operations, this sends one "update" request per id rather than a single
        /// idlist request. AssertItem throws on the first failure, and the remaining ids are then
        /// not updated.
        /// </summary>
        private static void ApplyUpdateImpl<TSource>(this IList<TSource> items, string[] updateParameterNames)
            where TSource : ItemContext
        {
            if (items.Count == 0)
            {
                return;
            }
            var first = items.First();
            var ids = items.Select(item => item.ID).ToArray();
            foreach (var id in ids)
            {
                var item = first.Context.Innovator.newItem(first.Type, "update");
                item.setAttribute("version", "0");
                item.setAttribute("doGetItem", "0");
                item.setAttribute("id", id);

                foreach (var propertyName in updateParameterNames)
                {
                    item.setProperty(propertyName, first.Item.getProperty(propertyName, string.Empty));
                }

                ItemContext.AssertItem(item.apply());
            }
        }

        #endregion  ApplyUpdate(s)

        #region Copy(s)

        /// <summary>
        /// Copies each item through ApplyCopy. An empty input returns the same list instance, while
        /// a non-empty input returns a new list.
        /// </summary>
        public static IList<TSource> Copy<TSource>(this IList<TSource> items) where TSource : ItemContext
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            if (!items.Any())
            {
                return items;
            }

            var resultList = new List<TSource>();
            foreach (var item in items)
            {
                var resultItem = item.ApplyCopy<TSource>();
                resultList.Add(resultItem);
            }
            return resultList;
        }

        /// <summary>
        /// Promotes the whole group in one call, passing the comment "Promote set" along with the
        /// target state.
        /// </summary>
        private static void PromoteImpl<TSource>(this IList<TSource> items, string nextStatus)
            where TSource : ItemContext
        {
            if (!items.Any())
            {
                return;
            }
            var ids = items.Select(item => item.ID).ToArray();
            var itemContext = items.First();
            var idlist = string.Join(",", ids);
            var promoteItem = itemContext.Context.Innovator.newItem(itemContext.Type);
            promoteItem.setAttribute("idlist", idlist);
            ItemContext.AssertItem(promoteItem.promote(nextStatus, "Promote set"));
        }

        #endregion  Copy(s)

        #region  VersionImpl

        /// <summary>
        /// Versions a whole group with one "version" request and wraps each returned item in a new
        /// context of the first item's context. The output order follows the server's result, not
        /// the input order.
        /// </summary>
        private static IList<TSource> VersionImpl<TSource>(this IList<TSource> items) where TSource : ItemContext, new()
        {
            if (!items.Any())
            {
                return items;
            }
            var ids = items.Select(item => item.ID).ToArray();
            var first = items.First();
            var itemType = first.Type;

            var request = first.Context.Innovator.newItem(itemType, "version");
            string value = string.Join(",", ids);
            request.setAttribute("idlist", value);
            var result = request.apply();

            ItemContext.AssertItem(result);
            var versionItems = new List<TSource>();
            int count = result.getItemCount();
            for (var i = 0; i < count; i++)
            {
                var item = result.getItemByIndex(i);
                var newItemContext = first.Context.New<TSource>(item);
                versionItems.Add(newItemContext);
            }
            return versionItems;
        }

        /// <summary>
        /// Unlocks the group with one "unlock" request keyed by idlist. LockImpl below mirrors it
        /// with "lock".
        /// </summary>
        private static void UnlockImpl<TSource>(this IList<TSource> items) where TSource : ItemContext
        {
            if (!items.Any())
            {
                return;
            }
            var ids = items.Select(item => item.ID).ToArray();
            var first = items.First();
            var request = first.Context.Innovator.newItem(first.Type, "unlock");
            string value = string.Join(",", ids);
            request.setAttribute("idlist", value);
            ItemContext.AssertItem(request.apply());
        }

        private static void LockImpl<TSource>(this IList<TSource> items) where TSource : ItemContext
        {
            if (!items.Any())
            {
                return;
            }
            var ids = items.Select(item => item.ID).ToArray();
            var first = items.First();
            var request = first.Context.Innovator.newItem(first.Type, "lock");
            string value = string.Join(",", ids);
            request.setAttribute("idlist", value);
            ItemContext.AssertItem(request.apply());
        }
        #endregion

        #region Private

        /// <summary>
        /// GroupBy keeps keys in order of first appearance, so groups are processed in input order.
        /// Each group is copied to a new list before the action runs. An empty input invokes
        /// nothing.
        /// </summary>
        private static void InvokeActionByGroup<TKey, TSource>(this IList<TSource> items, Func<TSource, TKey> groupFunc, Action<IList<TSource>> operationAction)
            where TSource : ItemContext
        {
            var groups = items.GroupBy(groupFunc, item => item);
            foreach (var group in groups)
            {
                operationAction.Invoke(group.ToList());
            }
        }

        #endregion
    }
}
