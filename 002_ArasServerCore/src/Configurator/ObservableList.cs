/*
 * Extends List<T> so that its mutating members raise INotifyCollectionChanged events after the
 * base list has changed. Each public mutator first performs the List<T> operation, then calls one
 * of the private NotifyCollectionChanged overloads, which build event args and invoke
 * CollectionChanged. These members hide List<T> members rather than override them. Calls made
 * through a List<T>, IList<T> or ICollection<T> reference, and members not redeclared here such as
 * Sort or Reverse, therefore change the list without raising any event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// ObservableList
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ObservableList<T> : List<T>, INotifyCollectionChanged
    {
        #region Constructors

        /// <summary>
        /// ObservableList
        /// </summary>
        public ObservableList()
            : base()
        {
        }

        /// <summary>
        /// ObservableList
        /// </summary>
        public ObservableList(int capacity)
            : base(capacity)
        {
        }

        /// <summary>
        /// ObservableList
        /// </summary>
        public ObservableList(IEnumerable<T> collection)
            : base(collection)
        {
        }

        #endregion

        #region Collection Changed Event

        /// <summary>
        /// CollectionChanged
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #endregion

        #region Overridden List<T> Methods

        /// <summary>
        /// Add
        /// </summary>
        public new void Add(T item)
        {
            base.Add(item);

            // Raised after base.Add, so handlers already see the item in the list.
            NotifyCollectionChanged(NotifyCollectionChangedAction.Add, new T[] { item });
        }

        /// <summary>
        /// AddRange
        /// </summary>
        public new void AddRange(IEnumerable<T> collection)
        {
            // A null collection throws inside base.AddRange before any event; an empty one still
            // raises an Add event.
            base.AddRange(collection);

            NotifyCollectionChanged(NotifyCollectionChangedAction.Add, collection);
        }

        /// <summary>
        /// Clear
        /// </summary>
        public new void Clear()
        {
            // An already empty list raises no event; otherwise one Reset is raised, carrying no
            // removed items.
            if (this.Count > 0)
            {
                base.Clear();

                NotifyCollectionChanged(NotifyCollectionChangedAction.Reset);
            }
        }

        /// <summary>
        /// Insert
        /// </summary>
        public new void Insert(int index, T item)
        {
            // An index outside 0..Count throws here, before the list changes or any event fires.
            base.Insert(index, item);

            NotifyCollectionChanged(NotifyCollectionChangedAction.Add, new T[] { item });
        }

        /// <summary>
        /// InsertRange
        /// </summary>
        public new void InsertRange(int index, IEnumerable<T> collection)
        {
            base.InsertRange(index, collection);

            NotifyCollectionChanged(NotifyCollectionChangedAction.Add, collection);
        }

        /// <summary>
        /// Remove
        /// </summary>
        public new bool Remove(T item)
        {
            bool removed = base.Remove(item);

            // No event when nothing was removed: removing 5 from [1, 2] just returns false.
            if (removed)
            {
                NotifyCollectionChanged(NotifyCollectionChangedAction.Remove, new T[] { item });
            }

            return removed;
        }

        /// <summary>
        /// RemoveAll
        /// </summary>
        public new int RemoveAll(Predicate<T> match)
        {
            // Matches are captured first because they cannot be found after removal, and match
            // runs twice per element: removing evens from [1, 2, 3, 4] reports [2, 4] and returns
            // 2.
            List<T> itemsToRemove = this.FindAll(match);

            int removed = base.RemoveAll(match);

            if (removed > 0)
            {
                NotifyCollectionChanged(NotifyCollectionChangedAction.Remove, itemsToRemove);
            }

            return removed;
        }

        /// <summary>
        /// RemoveAt
        /// </summary>
        public new void RemoveAt(int index)
        {
            // Read first so the removed item can be reported; an invalid index throws here, before
            // anything is removed.
            T removedItem = base[index];

            base.RemoveAt(index);

            NotifyCollectionChanged(NotifyCollectionChangedAction.Remove, new T[] { removedItem });
        }

        /// <summary>
        /// RemoveRange
        /// </summary>
        public new void RemoveRange(int index, int count)
        {
            // GetRange copies the doomed items and validates the range before any change: index 1,
            // count 2 on [a, b, c, d] reports [b, c]; count zero still raises Remove.
            List<T> itemsToRemove = GetRange(index, count);

            base.RemoveRange(index, count);

            NotifyCollectionChanged(NotifyCollectionChangedAction.Remove, itemsToRemove);
        }

        /// <summary>
        /// this[int index]
        /// </summary>
        public new T this[int index]
        {
            get
            {
                return base[index];
            }
            set
            {
                // The old value is read first so Replace can report both; an invalid index throws
                // before any change.
                T oldItem = base[index];

                base[index] = value;

                NotifyCollectionChanged(NotifyCollectionChangedAction.Replace, new T[] { value }, new T[] { oldItem });
            }
        }

        #endregion

        #region Notify Collection Changed

        /// <summary>
        /// NotifyCollectionChanged
        /// </summary>
        private void NotifyCollectionChanged(NotifyCollectionChangedAction action)
        {
            NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(action));
        }

        /// <summary>
        /// NotifyCollectionChanged
        /// </summary>
        private void NotifyCollectionChanged(NotifyCollectionChangedAction action, IEnumerable<T> newItems, IEnumerable<T> oldItems)
        {
            NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(action, newItems, oldItems));
        }

        /// <summary>
        /// NotifyCollectionChanged
        /// </summary>
        private void NotifyCollectionChanged(NotifyCollectionChangedAction action, IEnumerable<T> changedItems)
        {
            NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(action, changedItems));
        }

        /// <summary>
        /// NotifyCollectionChanged
        /// </summary>
        private void NotifyCollectionChanged(NotifyCollectionChangedEventArgs eventArgs)
        {
            // With no subscribers nothing happens; handlers run synchronously, so a handler's
            // exception reaches the caller with the change already applied.
            if (CollectionChanged != null)
            {
                CollectionChanged(this, eventArgs);
            }
        }

        #endregion
    }
}
