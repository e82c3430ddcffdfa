/*
 * A list view of one relationship type on a source item, built lazily the first time any member is
 * used. Binding wraps each relationship in a context whose SourceID points back to the source. Add
 * also attaches the relationship to the underlying IOM item, but Remove only detaches it locally.
 * Insert, RemoveAt, Clear, CopyTo and the indexer setter throw NotImplementedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    /// <exclude/>
    internal class RelationshipItemCollection<T, TSource> : IList<T>
      where T: RelationshipItemContext<TSource>, new()
      where TSource : ItemContext, new()
    {
        private string RelationshipTypeName { get; }
        private TSource SourceItem { get; }
        /// <summary>
        /// A null value means the list is not bound yet. Every list member calls
        /// BindIfNotInitialized before touching it.
        /// </summary>
        private IList<T> _list;
        public RelationshipItemCollection(TSource sourceItem, string relationshipName)
        {
            SourceItem = sourceItem;
            RelationshipTypeName = relationshipName;
        }

        /// <summary>
        /// Rebuilds the list from scratch on every call. Unbind first clears the back-links held by
        /// any wrappers from an earlier bind.
        /// </summary>
        public void Bind()
        {
            Unbind();
            _list = new List<T>();
            var itemRelationships = SourceItem.Item.getRelationships(RelationshipTypeName);
            // The checked addition throws on overflow instead of wrapping to a negative index.
            for (var i = 0; i < itemRelationships.getItemCount(); i = checked(i + 1))
            {
                var current = itemRelationships.getItemByIndex(i);
                var relationship = SourceItem.Context.New<T>(
                    current,
                    itemContext => itemContext.SourceID = SourceItem);
                _list.Add(relationship);
            }
        }

        /// <summary>
        /// Clears each wrapper's SourceID so that no old wrapper still points at the source. The
        /// next access will rebind.
        /// </summary>
        internal void Unbind()
        {
            if (_list == null)
            {
                return;
            }

            foreach (var item in _list)
            {
                item.SourceID = default;
            }
            _list.Clear();
            _list = null;
        }

        /// <summary>
        /// Pairs the i-th wrapper with the i-th relationship of sourceItem by position. The new
        /// item's relationships must therefore appear in the same order. Count binds the list first
        /// if needed.
        /// </summary>
        public void RebindRecursive(Aras.IOM.Item sourceItem)
        {
            if (sourceItem == null)
            {
                throw new ArgumentNullException(nameof(sourceItem));
            }
            var itemRelationships = sourceItem.getRelationships(RelationshipTypeName);
            for (var i = 0; i < Count; i = checked(i + 1))
            {
                var current = itemRelationships.getItemByIndex(i);
                this[i].RebindRecursive(current);
            }
        }

        private void BindIfNotInitialized()
        {
            if (_list == null)
            {
                Bind();
            }
        }

        #region IList<T> implementation

        public int IndexOf(T item)
        {
            BindIfNotInitialized();
            return _list.IndexOf(item);
        }

        public void Insert(int index, T item) => throw new NotImplementedException(nameof(Insert));

        public void RemoveAt(int index) => throw new NotImplementedException(nameof(RemoveAt));

        public T this[int index]
        {
            get
            {
                BindIfNotInitialized();
                return _list[index];
            }
            set => throw new NotImplementedException(nameof(T) + " this[int index]");
        }

        /// <summary>
        /// Attaches the relationship to the IOM source item, sets its back-link and stores it.
        /// RebindRecursive then points its nested items at its own Item.
        /// </summary>
        public void Add(T item)
        {
            BindIfNotInitialized();
            SourceItem.Item.addRelationship(item.Item);
            item.SourceID = SourceItem;
            _list.Add(item);
            // we should reset all nested items for a new context 
            item.RebindRecursive(item.Item);
        }

        public void Clear() => throw new NotImplementedException(nameof(Clear));

        public bool Contains(T item)
        {
            BindIfNotInitialized();
            return _list.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex) => throw new NotImplementedException(
            nameof(CopyTo) + "(" + nameof(T) + "[] array, int arrayIndex)");

        public int Count
        {
            get
            {
                BindIfNotInitialized();
                return _list.Count;
            }
        }

        /// <summary>
        /// This returns the value for a List&lt;T&gt;, which is not read-only, even though several
        /// mutators here throw.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                BindIfNotInitialized();
                return _list.IsReadOnly;
            }
        }

        /// <summary>
        /// Removes the item only from this list and clears its back-link. The relationship stays on
        /// the IOM source item, so Delete calls removeRelationship separately.
        /// </summary>
        public bool Remove(T item)
        {
            BindIfNotInitialized();
            if (_list.Remove(item))
            {
                item.SourceID = default;
                return true;
            }
            return false;
        }

        #endregion IList<T> implementation

        #region IEnumerable<T> implementation

        public IEnumerator<T> GetEnumerator()
        {
            BindIfNotInitialized();
            return _list.GetEnumerator();
        }

        #endregion IEnumerable<T> implementation

        #region IEnumerable implementation

        IEnumerator IEnumerable.GetEnumerator()
        {
            BindIfNotInitialized();
            return _list.GetEnumerator();
        }

        #endregion IEnumerable implementation
    }
}
