/*
 * Gives indexed access to the children stored in the owning StructureItem's _children array and
 * _childCount. A single Add appends at the current count. AddRange reserves room once and places
 * nodes through FixedIndex, a -1 sentinel that is set only during that call.
 */
using System;
using System.ComponentModel;

namespace Aras.Server.Core
{
	[Serializable]
	public class StructureItemCollection
	{
		private readonly StructureItem _owner;

		private int _fixedIndex;

		internal StructureItemCollection(StructureItem owner)
		{
			_fixedIndex = -1;
			_owner = owner;
		}

		public virtual int Add(StructureItem node)
		{
			return AddInternal(node, 0);
		}

		public virtual void AddRange(StructureItem[] nodes)
		{
			if (nodes == null)
			{
				throw new ArgumentNullException(nameof(nodes));
			}

			if (nodes.Length != 0)
			{
				_owner.Nodes.FixedIndex = _owner._childCount;
				_owner.EnsureCapacity(nodes.Length);
				// The loop runs in reverse, but each node goes to FixedIndex + i, so order is
				// kept. With 2 existing children and 3 new ones, nodes[2] lands at 4, nodes[1] at
				// 3, nodes[0] at 2, and the count ends at 5.
				for (int i = nodes.Length - 1; i >= 0; i = checked(i - 1))
				{
					AddInternal(nodes[i], i);
				}

				_owner.Nodes.FixedIndex = -1;
			}
		}

		internal int AddInternal(StructureItem node, int delta)
		{
			if (node == null)
			{
				throw new ArgumentNullException(nameof(node));
			}

			node._parent = _owner;
			// The delta is used only in fixed-index mode; a plain Add passes 0 and appends at the
			// count.
			if (_owner.Nodes.FixedIndex != -1)
			{
				node._index = checked(_owner.Nodes.FixedIndex + delta);
			}
			else
			{
				_owner.EnsureCapacity(1);
				node._index = _owner._childCount;
			}

			_owner._children[node._index] = node;
			_owner._childCount = checked(_owner._childCount + 1);

			return node.Index;
		}

		internal int FixedIndex
		{
			get => _fixedIndex;
			set => _fixedIndex = value;
		}

		[Browsable(false)]
		public int Count => _owner._childCount;

		public virtual StructureItem this[int index]
		{
			get
			{
				// Bounds are checked against _childCount, not the array length, so unused capacity
				// is never returned.
				if (index < 0 || index >= _owner._childCount)
				{
					throw new ArgumentOutOfRangeException(nameof(index));
				}

				return _owner._children[index];
			}
		}
	}
}
