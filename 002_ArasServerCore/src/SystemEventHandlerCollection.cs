/*
 * A list of handler method infos for one system event, filled once at construction. Every IList
 * member forwards to the inner List. SystemEvent keeps a single instance, so changes made through
 * this list affect every later Fire on that event.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core
{
	internal class SystemEventHandlerCollection : IList<CacheMethodInfo>
	{
		private readonly IList<CacheMethodInfo> _handlerList;

		/// <summary>
		/// Handlers are loaded only when both the SystemEventHandler and SystemEvent item types are
		/// in the cache; otherwise the list stays empty. Each handler's RelatedId is resolved to a
		/// method info, in the order GetSystemEventHandlers returns them.
		/// </summary>
		internal SystemEventHandlerCollection(ICacheItemType cacheItemType, ICacheMethod cacheMethod, ICacheSystemEvent cacheSystemEvent, SystemEvent systemEvent)
		{
			var handlerList = new List<CacheMethodInfo>();

			var seItmType = cacheItemType.TryGetItemType(CriteriaType.Name, "SystemEventHandler");
			var seParentItmType = cacheItemType.TryGetItemType(CriteriaType.Name, "SystemEvent");
			if (seItmType != null && seParentItmType != null)
			{
				var handlers = cacheSystemEvent.GetSystemEventHandlers(systemEvent);
				for (int i = 0; i < handlers.Count; i++)
				{
					handlerList.Add(cacheMethod.GetMethodInfo(handlers[i].RelatedId));
				}
			}

			_handlerList = handlerList;
		}

		public void Add(CacheMethodInfo itm)
		{
			_handlerList.Add(itm);
		}

		public void Clear()
		{
			_handlerList.Clear();
		}

		public bool Contains(CacheMethodInfo itm)
		{
			return _handlerList.Contains(itm);
		}

		public void CopyTo(CacheMethodInfo[] array, int arrayIndex)
		{
			_handlerList.CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get { return _handlerList.Count; }
		}

		public bool IsReadOnly
		{
			get { return _handlerList.IsReadOnly; }
		}

		public bool Remove(CacheMethodInfo itm)
		{
			return _handlerList.Remove(itm);
		}

		/// <summary>
		/// The inner List enumerator throws InvalidOperationException if the list is changed while
		/// a Fire loop is enumerating it.
		/// </summary>
		public IEnumerator<CacheMethodInfo> GetEnumerator()
		{
			return _handlerList.GetEnumerator();
		}

		public int IndexOf(CacheMethodInfo itm)
		{
			return _handlerList.IndexOf(itm);
		}

		public void Insert(int index, CacheMethodInfo itm)
		{
			_handlerList.Insert(index, itm);
		}

		public CacheMethodInfo this[int index]
		{
			get { return _handlerList[index]; }
			set { _handlerList[index] = value; }
		}

		public void RemoveAt(int index)
		{
			_handlerList.RemoveAt(index);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _handlerList.GetEnumerator();
		}
	}
}
