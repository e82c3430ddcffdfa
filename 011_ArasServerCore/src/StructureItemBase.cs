/*
 * Models a tree of structure items that serializes to XML as nested Item elements, with children
 * inside relatedItems. Each node keeps its children in a growable array with a live count, plus
 * its own slot index and a parent link. StructureItemCollection fills these fields, and FirstNode,
 * NextNode and the indexer read them back. The two-argument CompareTo walks two trees side by side
 * and writes the shared static color strings into TextColor to mark equal, changed and revised
 * children. Clone rebuilds a subtree through Create and Nodes.Add.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Text;
using System.Security;
using System.ComponentModel;

namespace Aras.Server.Core
{
	[XmlRoot("Item")]
	[Serializable]
	public abstract class StructureItemBase
	{
		#region Fields
		private string _id; private string _icon; private string _majorRev;
		private string _configId; private string _sourceId;
		private string _generation;
		private string _keyedName; private string _textColor;
		private string _type;
		private string _itemTypeLabel;
		private string _relTypeName; private bool _loaded;
		private StructureItemCollection _nodes;
		
		/// <summary>
		/// Only the first _childCount slots hold nodes; the array may be longer because
		/// EnsureCapacity grows it ahead of use.
		/// </summary>
		internal StructureItemBase[] _children;
		internal int _childCount;
		/// <summary>
		/// Slot of this node in its parent's _children array, set by AddInternal; NextNode and
		/// PrevNode step from it.
		/// </summary>
		internal int _index;
		internal StructureItemBase _parent;

		/// <summary>
		/// These colors are static, so changing one affects every later comparison and the cascade
		/// check in the TextColor setter.
		/// </summary>
		private static string _colorsEqual = String.Empty;
		private static string _colorsDifferent = "#0000FF";
		private static string _colorsDifferentRevisions = "#FF0000";
		#endregion // Fields

		#region Abstract and virtual members

		public abstract StructureItemBase Create();

		#endregion // Abstract and virtual members

		#region Properties
		[XmlIgnore]
		public int Index => _index;

		[XmlArray("relatedItems")]
		[XmlArrayItem("Item", typeof(StructureItemBase), IsNullable = false)]
		public StructureItemCollection Nodes
		{
			get
			{
				// Created lazily; the collection keeps a reference to this owner and reads and
				// writes the owner's child fields directly.
				if (_nodes == null)
				{
					_nodes = new StructureItemCollection(this);
				}
				return _nodes;
			}
		}

		[XmlIgnore]
		public StructureItemBase FirstNode
		{
			get
			{
				if (_childCount == 0)
					return null;

				return _children[0];
			}
		}

		[XmlIgnore]
		public StructureItemBase LastNode
		{
			get
			{
				if (_childCount == 0)
					return null;

				return _children[_childCount - 1];
			}
		}

		[XmlIgnore]
		public StructureItemBase NextNode
		{
			get
			{
				// Looks up the sibling through the parent's collection, so a node's neighbours
				// come from its parent's array; past the last child it returns null.
				if (Index + 1 < Parent.Nodes.Count)
					return Parent.Nodes[Index + 1];
				else
					return null;
			}
		}

		[XmlIgnore]
		public StructureItemBase PrevNode
		{
			get
			{
				int index = Index;
				// The first child, at index 0, has no previous node and gets null.
				if (index > 0 && index <= Parent.Nodes.Count)
					return Parent.Nodes[index - 1];
				else
					return null;
			}
		}

		[XmlIgnore]
		public StructureItemBase Parent => _parent;

		[XmlAttribute]
		public virtual string Id
		{
			get { return _id; }
			set { _id = value; }
		}

		[XmlAttribute]
		public virtual bool Loaded
		{
			get { return _loaded; }
			set { _loaded = value; }
		}

		[XmlIgnore]
		public virtual string ConfigId
		{
			get { return _configId; }
			set { _configId = value; }
		}

		[XmlIgnore]
		public virtual string SourceId
		{
			get { return _sourceId; }
			set { _sourceId = value; }
		}

		[XmlIgnore]
		public virtual string Generation
		{
			get { return _generation; }
			set { _generation = value; }
		}

		[XmlAttribute]
		public virtual string KeyedName
		{
			get
			{
				// Builds the display name from the label (or the type name when the label is
				// empty), the stored name, an optional " - rev" and an optional ".generation",
				// then XML-escapes it. Example: label "Part", name "P-100", MajorRev "A",
				// Generation "3" gives "Part - P-100 - A.3". The setter stores only the raw name
				// part.
				string keyedName = string.Empty;
				//generate Item Name
				if (!string.IsNullOrEmpty(ItemTypeLabel))
					keyedName += ItemTypeLabel;
				else
					keyedName += ItemTypeName;

				keyedName += " - " + _keyedName;

				if (!string.IsNullOrEmpty(MajorRev))
					keyedName += " - " + MajorRev;

				if (!string.IsNullOrEmpty(Generation))
					keyedName += "." + Generation;

				return SecurityElement.Escape(keyedName);
			}
			set { _keyedName = value; }
		}

		[XmlIgnore]
		public virtual string MajorRev
		{
			get { return _majorRev; }
			set { _majorRev = value; }
		}

		[XmlAttribute]
		public virtual string Icon
		{
			get { return _icon; }
			set { _icon = value; }
		}

		public static string ColorsEqual
		{
			get { return _colorsEqual; }
			set { _colorsEqual = value; }
		}

		public static string ColorsDifferent
		{
			get { return _colorsDifferent; }
			set { _colorsDifferent = value; }
		}

		public static string ColorsDifferentRevisions
		{
			get { return _colorsDifferentRevisions; }
			set { _colorsDifferentRevisions = value; }
		}

		[XmlAttribute]
		public virtual string TextColor
		{
			get { return _textColor; }
			set
			{
				_textColor = value;
				// Only ColorsDifferent cascades. Each child's setter repeats this check, so the
				// whole subtree turns that color, while any other color applies to this node
				// alone.
				if (String.Equals(value, ColorsDifferent, StringComparison.OrdinalIgnoreCase))
				{
					for (StructureItemBase item = FirstNode; item != null; item = item.NextNode)
					{
						item.TextColor = value;
					}
				}
			}
		}

		[XmlIgnore]
		public virtual string ItemTypeLabel
		{
			get { return _itemTypeLabel; }
			set { _itemTypeLabel = value; }
		}

		[XmlAttribute("type")]
		public virtual string ItemTypeName
		{
			get { return _type; }
			set { _type = value; }
		}

		[XmlIgnore]
		public virtual string RelationshipTypeName
		{
			get { return _relTypeName; }
			set { _relTypeName = value; }
		}
		#endregion // Properties

		#region Methods
		public int GetItemCount(bool includeSubtrees)
		{
			// With includeSubtrees each child's full count is added recursively. A root with two
			// children, each holding three leaves, gives 2 + 3 + 3 = 8.
			int num = _childCount;
			if (includeSubtrees)
			{
				for (int i = 0; i < _childCount; i++)
				{
					num += _children[i].GetItemCount(true);
				}
			}
			return num;
		}

		/// <summary>
		/// Reserves room for num more children. A first allocation gets at least 4 slots. A single
		/// add into a full array doubles it, while a bulk add grows it to exactly count + num.
		/// Example: with 4 slots full, adding 1 gives 8 slots and adding 3 gives 7.
		/// </summary>
		internal void EnsureCapacity(int num)
		{
			int minSize = num;
			if (minSize < 4)
			{
				minSize = 4;
			}
			if (_children == null)
			{
				_children = new StructureItemBase[minSize];
				return;
			}
			else if ((_childCount + num) > _children.Length)
			{
				int newSize = _childCount + num;
				if (num == 1)
				{
					newSize = _childCount * 2;
				}
				StructureItemBase[] destinationArray = new StructureItemBase[newSize];
				Array.Copy(_children, 0, destinationArray, 0, _childCount);
				_children = destinationArray;
			}
		}
		#endregion // Methods
		
		#region Virtual functions

		public virtual object Clone()
		{
			// Copies the listed scalar fields into a fresh instance from Create. Children are
			// cloned recursively and appended through Nodes.Add, which sets their parent and index
			// for the new tree.
			StructureItemBase newItm = Create();
			newItm._id = _id;
			newItm._configId = _configId;
			newItm._generation = _generation;

			newItm._itemTypeLabel = _itemTypeLabel;
			newItm._keyedName = _keyedName;
			newItm._loaded = _loaded;
			newItm._majorRev = _majorRev;
			newItm._icon = _icon;
			newItm._relTypeName = _relTypeName;
			newItm._textColor = _textColor;
			newItm._type = _type;

			if (_childCount > 0)
			{
				newItm._children = new StructureItemBase[_childCount];
				for (int i = 0; i < _childCount; i++)
				{
					newItm.Nodes.Add((StructureItemBase)_children[i].Clone());
				}
			}

			return newItm;
		}

		public virtual int CompareTo(StructureItemBase other)
		{
			if (other == null) throw new ArgumentNullException("other");

			// This is a match code, not an ordering. It returns 1 when both the relationship type
			// and the Id match (ignoring case), 0 when the relationship type and ConfigId match
			// but the Id differs, and -1 otherwise.
			int result = -1;
			if (String.Equals(RelationshipTypeName, other.RelationshipTypeName, StringComparison.OrdinalIgnoreCase))
			{
				if (String.Equals(this.Id, other.Id, StringComparison.OrdinalIgnoreCase))
				{
					result = 1;
				}
				else if (String.Equals(this.ConfigId, other.ConfigId, StringComparison.OrdinalIgnoreCase))
				{
					result = 0;
				}
			}
			return result;
		}

		public virtual void CompareTo(StructureItemBase other, bool withChildItems)
		{
			if (other == null)
				throw new ArgumentNullException("other");

			// An exact Id match means the subtrees are treated as unchanged, so nothing below is
			// colored.
			if (this.CompareTo(other) == 1)
				return;

			// Indices of the other side's children already paired, so each one is matched at most
			// once.
			List<int> usedNodes = new List<int>();
			int otherChildNodesCount = other.GetItemCount(false);

			StructureItemBase thisItem = this.FirstNode;
			StructureItemBase otherItem;
			StructureItemBase sameItemWithDiffRev;
			int i;
			while (thisItem != null)
			{
				otherItem = other.FirstNode;
				sameItemWithDiffRev = null;
				// An exact match ends the scan early with i below the count. Otherwise the first
				// child sharing a ConfigId is kept as a revision candidate.
				for (i = 0; i <= otherChildNodesCount - 1; i++)
				{
					if (usedNodes.Contains(i))
					{
						otherItem = otherItem.NextNode;
						continue;
					}

					//one of thisChildItem nodeId or configId equal to some other's child Id - then mark that item as equal
					int comparisonResult = thisItem.CompareTo(otherItem);
					if (comparisonResult == 1)
					{
						//items have same id, this item's children have not changed
						thisItem.TextColor = ColorsEqual;
						otherItem.TextColor = ColorsEqual;
						usedNodes.Add(i);
						break;
					}
					else if (comparisonResult == 0
						&& sameItemWithDiffRev == null)
					{
						sameItemWithDiffRev = otherItem;
					}

					otherItem = otherItem.NextNode;
				}

				//mark items with same id but different ConfigIds
				if (i == otherChildNodesCount && sameItemWithDiffRev != null)
				{
					thisItem.TextColor = ColorsDifferentRevisions;
					sameItemWithDiffRev.TextColor = ColorsDifferentRevisions;

					//compare child items that not equal with other bom line
					thisItem.CompareTo(sameItemWithDiffRev, true);
					// Index equals the loop position because a node's index is its slot in the
					// parent's array.
					usedNodes.Add(sameItemWithDiffRev.Index);
				}

				// No candidate either, so this child counts as added; the cascade colors its whole
				// subtree.
				if (i == otherChildNodesCount && sameItemWithDiffRev == null)
				{
					thisItem.TextColor = ColorsDifferent;
				}
				thisItem = thisItem.NextNode;
			}

			// Other-side children left unpaired are marked different as well.
			otherItem = other.FirstNode;
			for (i = 0; i < otherChildNodesCount; i++)
			{
				if (!usedNodes.Contains(i))
					otherItem.TextColor = ColorsDifferent;
				otherItem = otherItem.NextNode;
			}
		}

		public override string ToString()
		{
			return ToString(false);
		}

		public virtual string ToString(bool includeSubtrees)
		{
			StringBuilder res = new StringBuilder();
			// Writes the XML by hand. keyed_name is already escaped by the KeyedName getter, and
			// textColor and icon appear only when non-empty.
			res.Append("<Item type='");
			res.Append(ItemTypeName);
			res.Append('\'');
			res.Append(" id='");
			res.Append(Id);
			res.Append('\'');
			if (!String.IsNullOrEmpty(TextColor))
			{
				res.Append(" textColor='");
				res.Append(TextColor);
				res.Append('\'');
			}
			if (!String.IsNullOrEmpty(Icon))
			{
				res.Append(" icon='");
				res.Append(Icon);
				res.Append('\'');
			}
			res.Append(" keyed_name='");
			res.Append(KeyedName);
			res.Append('\'');
			if (Loaded)
			{
				res.Append(" loaded='1'");
			}
			res.Append('>');
			// The relatedItems wrapper is written only when subtrees are requested and at least
			// one child exists.
			if (includeSubtrees)
			{
				StructureItemBase child = this.FirstNode;
				if (child != null)
				{
					res.Append("<relatedItems>");
					while (child != null)
					{
						res.Append(child.ToString(true));
						child = child.NextNode;
					}
					res.Append("</relatedItems>");
				}
			}
			res.Append("</Item>");
			return res.ToString();
		}
		#endregion // Virtual functions
	}

	[Serializable]
	public class StructureItemCollection
	{
		private readonly StructureItemBase _owner;
		/// <summary>
		/// -1 means append mode. During AddRange it holds the slot where the batch starts.
		/// </summary>
		private int _fixedIndex = -1;

		internal StructureItemCollection(StructureItemBase owner)
		{
			_owner = owner;
		}

		public virtual int Add(StructureItemBase node)
		{
			return this.AddInternal(node, 0);
		}

		public virtual void AddRange(StructureItemBase[] nodes)
		{
			if (nodes == null)
				throw new ArgumentNullException("nodes");

			if (nodes.Length == 0)
			{
				return;
			}

			// Records the start slot and reserves room once. The nodes are then placed back to
			// front, so nodes[i] lands at start + i. Example: 2 existing children plus 3 new ones
			// fill slots 2, 3 and 4, and the count ends at 5.
			_owner.Nodes.FixedIndex = _owner._childCount;
			_owner.EnsureCapacity(nodes.Length);
			for (int i = nodes.Length - 1; i >= 0; i--)
			{
				AddInternal(nodes[i], i);
			}
			_owner.Nodes.FixedIndex = -1;
		}

		/// <summary>
		/// Sets the parent link first. In append mode it grows the array by one and uses the
		/// current count as the slot; in batch mode it uses FixedIndex + delta.
		/// </summary>
		internal int AddInternal(StructureItemBase node, int delta)
		{
			if (node == null)
				throw new ArgumentNullException("node");

			node._parent = _owner;
			int fixedIndex = _owner.Nodes.FixedIndex;
			if (fixedIndex != -1)
			{
				node._index = fixedIndex + delta;
			}
			else
			{
				_owner.EnsureCapacity(1);
				node._index = _owner._childCount;
			}
			_owner._children[node._index] = node;
			_owner._childCount++;
			return node.Index;
		}

		#region Properties
		
		[Browsable(false)]
		public int Count => _owner._childCount;

		public virtual StructureItemBase this[int index]
		{
			get
			{
				// Bounds are checked against the child count, not the array length, so spare slots
				// are never returned.
				if (index < 0 || index >= _owner._childCount)
				{
					throw new ArgumentOutOfRangeException("index");
				}
				return _owner._children[index];
			}
		}

		internal int FixedIndex
		{
			get { return _fixedIndex; }
			set { _fixedIndex = value; }
		}
		#endregion // Properties
	}

	enum ImplementationType : byte
	{
		Table,
		Polymorphic,
		Federated,
	}

	enum VersioningDisciplineType
	{
		None,
		Automatic,
		Baseline,
		Manual
	}

	enum ItemsAffectedByFloating : byte
	{
		ItemsInCurrentConfiguration,
		AllItems,
	}

	public static class NewLineHelper
	{
		/// <summary>
		/// Always CR LF, whatever platform it runs on.
		/// </summary>
		public const string NewLine = "\r\n";
	}
}
