/*
 * Builds an item's structure tree from the database, one level at a time, and returns it as XML.
 * It can also build a second tree and return both so they can be compared. GetItemTree loads the
 * root row, then GetItemTreeRecursive handles each level. For every followed relationship type and
 * related item type, it fetches the children of all parents at that level in one query sorted by
 * source_id. It splits the rows into per-parent runs, attaches them with
 * AddChildItemsToParentItems, and recurses on the children that do not close a loop. The four
 * public dictionaries narrow which columns, relationship types and polymorphic member types are
 * selected, so they must be filled before a tree is requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.GetItem.QueryDataInfo;

namespace Aras.Server.Core
{
	public class StructureBrowser : CCProxy
	{
		private readonly IErrorLookup _errorLookup;
		private readonly ICacheItemType _cacheItemType;
		private readonly ICacheRelationshipType _cacheRelationshipType;
		private readonly IQueryDataInfoFactory _queryDataInfoFactory;
		private readonly IPermissions _permissions;
		private readonly IDatabase _db;

		/// <summary>
		/// Keyed by item type name: extra it_table columns added after RequiredPropertiesToSelect
		/// when that item type is queried.
		/// </summary>
		public Dictionary<string, string[]> itemPropertiesToSelect = new Dictionary<string, string[]>();
		/// <summary>
		/// Keyed by relationship item type name: extra rt_table columns selected alongside the
		/// related items.
		/// </summary>
		public Dictionary<string, string[]> relshipPropertiesToSelect = new Dictionary<string, string[]>();
		/// <summary>
		/// Keyed by parent item type name: when an entry exists, only relationship types whose
		/// names it lists are followed; with no entry, every relationship type is followed.
		/// </summary>
		public Dictionary<string, string[]> itemTypeRelshipsToSelect = new Dictionary<string, string[]>();
		/// <summary>
		/// Keyed by polymorphic item type name: names of the member item types to search; with no
		/// entry, all members are searched.
		/// </summary>
		public Dictionary<string, string[]> polyItemSourcesToSelect = new Dictionary<string, string[]>();

		/// <summary>
		/// Each service is resolved from the call context; if callContext is null every service
		/// field stays null.
		/// </summary>
		public StructureBrowser(ref CallContext callContext)
		{
			_errorLookup = callContext?.GetService<IErrorLookup>();
			_cacheItemType = callContext?.GetService<ICacheItemType>();
			_cacheRelationshipType = callContext?.GetService<ICacheRelationshipType>();
			_queryDataInfoFactory = callContext?.GetService<IQueryDataInfoFactory>();
			_permissions = callContext?.GetService<IPermissions>();
			_db = callContext?.GetService<IDatabase>();
		}

		/// <summary>
		/// Base version ignores itemTypeName and builds the node from the current row of rs, so the
		/// caller must position rs first; an override can return a different node per item type.
		/// </summary>
		public virtual StructureItem GetNewStructureItem(string itemTypeName, InnovatorDataSet rs)
		{
			return new StructureItem(rs);
		}

		/// <summary>
		/// Without compareToId, returns the XML of one tree. With it, always returns two XML trees
		/// joined into one string. The compare root is first loaded alone and checked against the
		/// main tree; only if CompareTo does not return 1 is the full compare tree loaded,
		/// deep-compared with the flag set, and both roots given ColorsEqual.
		/// </summary>
		public virtual string GetItemsForStructureBrowser(string itemTypeName, string itemId, string compareToItemTypeName, string compareToId, int levelsToSelect)
		{
			//get itemtype info and structure info
			StructureItem structure = this.GetItemTree(itemTypeName, itemId, levelsToSelect);

			if (!string.IsNullOrEmpty(compareToId))
			{
				if (string.IsNullOrEmpty(compareToItemTypeName))
				{
					compareToItemTypeName = itemTypeName;
				}

				// Zero levels loads only the root row, so the two roots are checked before any
				// children are fetched.
				StructureItem compareToStructure = this.GetItemTree(compareToItemTypeName, compareToId, 0);

				// if different
				if (structure.CompareTo(compareToStructure) == 1)
				{
					// When the roots differ, the main tree's XML is sent twice, keeping the same
					// two-part shape as the matching case.
					string oldXml = structure.ToString(true);
					return oldXml + oldXml;
				}
				else
				{
					compareToStructure = this.GetItemTree(compareToItemTypeName, compareToId, levelsToSelect);
					// The deep comparison works through its effects on the two trees; its return
					// value is discarded.
					structure.CompareTo(compareToStructure, true);
					structure.TextColor = StructureItem.ColorsEqual;
					compareToStructure.TextColor = StructureItem.ColorsEqual;
					return structure.ToString(true) + compareToStructure.ToString(true);
				}
			}
			else
			{
				return structure.ToString(true);
			}
		}

		public string GetItemStructure(string itemTypeName, string itemId, int levelsToSelect)
		{
			return this.GetItemTree(itemTypeName, itemId, levelsToSelect).ToString(true);
		}

		public virtual string CompareItems(string itemTypeName, string itemId, string compareToItemTypeName, string compareToId, int levelsToSelect)
		{
			return this.GetItemsForStructureBrowser(itemTypeName, itemId, compareToItemTypeName, compareToId, levelsToSelect);
		}

		/// <summary>
		/// levelsToSelect 0 gives the root only, 1 adds direct children, and any negative value
		/// never reaches 0 when decremented, so the whole structure is loaded. A missing root row
		/// throws ItemNotFoundException.
		/// </summary>
		public virtual StructureItem GetItemTree(string itemTypeName, string itemId, int levelsToSelect)
		{
			GuidModule.IsIdValid(itemId, true);

			ItemTypeInfo itemType = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
			InnovatorDataSet rs = GetItemsInfoFromDatabase(itemType, null, new[] { itemId });
			if (rs.Eof)
			{
				throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails(itemTypeName, CriteriaType.Id, itemId));
			}

			StructureItem structure = this.GetNewStructureItem(itemTypeName, rs);

			structure.ItemTypeName = itemTypeName;
			structure.ItemTypeLabel = itemType.Label;

			// Structure browser does not show icons without this
			structure.Icon = itemType.OpenIcon;

			// Loaded is false only when children were not fetched at all.
			structure.Loaded = levelsToSelect != 0;
			GetItemTreeRecursive(new StructureItem[] { structure }, itemType, levelsToSelect);

			return structure;
		}

		/// <summary>
		/// Handles one level for many parents at once. For example, with levelsToSelect 2, root R
		/// gets its children; each child is flagged Loaded; then one further call fetches the
		/// grandchildren for all those children together and stops at 0.
		/// </summary>
		protected virtual void GetItemTreeRecursive(StructureItemBase[] parentItems, ItemTypeInfo parentItemType, int levelsToSelect)
		{
			if (parentItems == null) throw new ArgumentNullException("parentItems");
			if (parentItemType == null) throw new ArgumentNullException("parentItemType");
			// A negative count keeps falling away from 0, so for unlimited depth only an empty
			// parent array ends the recursion.
			if (levelsToSelect == 0 || parentItems.Length == 0) return;

			// Tells whether the children made here will get their own children: 1 gives false, 2
			// or -1 gives true.
			bool moreLevelsToSelect = levelsToSelect > 1 || levelsToSelect < 0;

			// The same item can appear several times at one level under different parents, so each
			// id maps to every node carrying it. Keys are the ids as stored, and ids that differ
			// only in case share a key.
			Dictionary<string, List<StructureItemBase>> parentIdLowerCaseToNode = new Dictionary<string, List<StructureItemBase>>(parentItems.Length, StringComparer.OrdinalIgnoreCase);

			for (int i = 0; i < parentItems.Length; i++)
			{
				StructureItemBase parentItem = parentItems[i];
				List<StructureItemBase> struct_lst;
				string parentIdLowerCase = parentItem.Id;

				if (parentIdLowerCaseToNode.TryGetValue(parentIdLowerCase, out struct_lst))
				{
					struct_lst.Add(parentItem);
				}
				else
				{
					struct_lst = new List<StructureItemBase>();
					struct_lst.Add(parentItem);
				}

				parentIdLowerCaseToNode[parentIdLowerCase] = struct_lst;
			}

			// source ids array for using in sql query
			string[] parentItemIDs = parentIdLowerCaseToNode.Keys.ToArray();

			// relProperties stays null when the parent type has no entry, which disables the name
			// filter below.
			this.itemTypeRelshipsToSelect.TryGetValue(parentItemType.Name, out string[] relProperties);
			var relTypes = _cacheRelationshipType.GetRelTypesList(parentItemType.Id, false);
			for (int rt = 0; rt < relTypes.Count; ++rt)
			{
				RelationshipTypeInfo relType = relTypes[rt];
				// Relationship types with no related item type cannot yield children and are
				// skipped.
				if (string.IsNullOrEmpty(relType.RelatedId))
				{
					continue;
				}

				if (relProperties != null && Array.IndexOf(relProperties, relType.Name) == -1)
				{
					continue;
				}

				// For a polymorphic related type this can return several ids, some of them null.
				string[] itemTypesToCheckIDs = GetRelatedItemTypeIDsToCheck(relType.RelatedId);

				for (int ittc = 0; ittc < itemTypesToCheckIDs.Length; ++ittc)
				{
					string itemTypeToCheckID = itemTypesToCheckIDs[ittc];

					if (string.IsNullOrEmpty(itemTypeToCheckID))
					{
						continue;
					}

					ItemTypeInfo itemTypeToCheck = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeToCheckID);

					string relName = relType.Name;
					ItemTypeInfo relItemType = _cacheItemType.GetItemType(CriteriaType.Name, relName);

					// One query returns the children of every distinct parent id at this level, so
					// each item's children are read once however often it appears.
					InnovatorDataSet rs = this.GetItemsInfoFromDatabase(itemTypeToCheck, relItemType, parentItemIDs);
					// prepare nessesary structures
					if (!rs.Eof)
					{
						// Rows come sorted by source_id, so each parent's children form one
						// contiguous run. For example, sources A, A, B: at row 2 the run of rows
						// 0–1 goes to A's nodes, groupStartIdx becomes 2, and the final step gives
						// row 2 to B.
						List<StructureItemBase> collect_childs = new List<StructureItemBase>();
						StructureItemBase[] childItems = new StructureItemBase[rs.RowsNumber];
						var parentIdLowerCase = string.Empty;
						var groupStartIdx = 0;
						StructureItemBase[] groupedChilds;
						for (int rowIndex = 0; rowIndex < rs.RowsNumber; ++rowIndex)
						{
							string childParentIdLowerCase = ((IInnovatorDataSet)rs).GetValue<string>("source_id");
							// An empty parentIdLowerCase marks the first row, which can never
							// close a run.
							if (!string.IsNullOrEmpty(parentIdLowerCase) && !parentIdLowerCase.Equals(childParentIdLowerCase, StringComparison.OrdinalIgnoreCase))
							{
								var count = rowIndex - groupStartIdx;
								groupedChilds = new StructureItemBase[count];
								for (int i = 0; i < count; ++i)
								{
									groupedChilds[i] = childItems[groupStartIdx + i];
								}
								collect_childs.AddRange(AddChildItemsToParentItems(parentIdLowerCaseToNode[parentIdLowerCase], groupedChilds));
								groupStartIdx = rowIndex;
							}

							// The node reads the current row, which is why MoveNext is called only
							// after it is built.
							StructureItem childItem = GetNewStructureItem(itemTypeToCheck.Name, rs);
							childItem.SourceId = childParentIdLowerCase;
							childItem.RelationshipTypeName = relName;

							childItem.ItemTypeName = itemTypeToCheck.Name;
							childItem.ItemTypeLabel = itemTypeToCheck.Label;

							// If we do a drag and drop right away using multilevel structure browser it will fail
							childItem.Icon = itemTypeToCheck.OpenIcon;

							childItem.Loaded = moreLevelsToSelect;
							parentIdLowerCase = childParentIdLowerCase;
							childItems[rowIndex] = childItem;

							// move to next record to fill properties
							rs.MoveNext();
						}

						// groupStartIdx still 0 means every row belonged to one parent, so the
						// whole array is used as the last run.
						if (groupStartIdx > 0)
						{
							var count = rs.RowsNumber - groupStartIdx;
							groupedChilds = new StructureItem[count];
							for (int i = 0; i < count; ++i)
							{
								groupedChilds[i] = childItems[groupStartIdx + i];
							}
						}
						else
						{
							groupedChilds = childItems;
						}

						// The final run belongs to the source_id of the last row read.
						collect_childs.AddRange(AddChildItemsToParentItems(parentIdLowerCaseToNode[parentIdLowerCase], groupedChilds));

						// Only children that do not repeat an ancestor are passed down, so cyclic
						// structures stop growing.
						childItems = collect_childs.ToArray();
						collect_childs.Clear();

						// get childs recursively only if child has items
						GetItemTreeRecursive(childItems, itemTypeToCheck, levelsToSelect - 1);
					}
				}
			}
		}

		/// <summary>
		/// Attaches one child run to every node that shares a parent id. The first parent gets the
		/// original child objects and each later parent gets Clone copies, so one object never sits
		/// under two parents. For example, parents P1 and P2 with children C1 and C2: P1 gets C1
		/// and C2, P2 gets clones, and up to four nodes are returned.
		/// </summary>
		private static IEnumerable<StructureItemBase> AddChildItemsToParentItems(IList<StructureItemBase> parentItems, IList<StructureItemBase> childItems)
		{
			var unloopedItems = new List<StructureItemBase>();

			bool needToClone = false;
			for (int i = 0; i < parentItems.Count; i++)
			{
				StructureItemBase parentItem = parentItems[i];
				var childrenArr = new StructureItemBase[childItems.Count];
				for (int j = 0; j < childItems.Count; j++)
				{
					StructureItemBase childItem = needToClone ? (StructureItemBase)childItems[j].Clone() : childItems[j];
					bool isChildInParentChain = false;
					// Walks from the parent up through Parent links, checking whether the child's
					// id already appears in its own ancestry.
					for (StructureItemBase currentParent = parentItem; currentParent != null; currentParent = currentParent.Parent)
					{
						if (string.Equals(childItem.Id, currentParent.Id, StringComparison.OrdinalIgnoreCase))
						{
							isChildInParentChain = true;
							break;
						}
					}

					if (isChildInParentChain)
					{
						// A looping child is marked loaded and left out of the returned list, so
						// it is shown but never expanded.
						childItem.Loaded = true;
					}
					else
					{
						unloopedItems.Add(childItem);
					}

					childrenArr[j] = childItem;
				}

				if (childrenArr.Length == 1)
				{
					parentItem.Nodes.Add(childrenArr[0]);
				}
				else
				{
					parentItem.Nodes.AddRange(childrenArr);
				}

				needToClone = true;
			}

			return unloopedItems.ToArray();
		}

		/// <summary>
		/// Without a relationship item type, it selects the single row whose id equals
		/// sourceIds[0]. With one, it joins the relationship rows whose related_id is the item id
		/// and whose source_id is among sourceIds, and adds source_id to the output. Both sources
		/// come from the permission clauses of _permissions.
		/// </summary>
		protected virtual InnovatorDataSet GetItemsInfoFromDatabase(ItemTypeInfo itemType, ItemTypeInfo relationshipItemType, IList<string> sourceIds)
		{
			if (itemType == null) throw new ArgumentNullException("itemType");
			if (sourceIds == null) throw new ArgumentNullException("sourceIds");

			QueryDataInfo queryDataInfo = _queryDataInfoFactory.Create(itemType, new List<SelectedColumnInfo>());

			var sqlParams = queryDataInfo.DbCommandParameters;

			var sqlBuilder = new StringBuilder(" SELECT ");
			// The required columns always come first; StructureItem's row constructor reads
			// exactly these.
			string combinedProps = CombinePropsForSelect(RequiredPropertiesToSelect, "it_table");
			sqlBuilder.Append(combinedProps);

			if (this.itemPropertiesToSelect.TryGetValue(itemType.Name, out string[] itemPropsArray))
			{
				combinedProps = CombinePropsForSelect(itemPropsArray, "it_table");
				if (combinedProps.Length > 0)
				{
					sqlBuilder.AppendWindowsLine(", ");
					sqlBuilder.Append(combinedProps);
				}
			}

			if (relationshipItemType != null)
			{
				// The relationship columns go between this comma and source_id; for example,
				// relshipPropertiesToSelect["R"] = {"quantity"} yields ", rt_table.quantity
				// quantity," followed by rt_table.source_id source_id.
				sqlBuilder.Append(", ");
				// retrive relationship props
				if (this.relshipPropertiesToSelect.TryGetValue(relationshipItemType.Name, out string[] relPropsArray))
				{
					combinedProps = CombinePropsForSelect(relPropsArray, "rt_table");
					if (combinedProps.Length > 0)
					{
						sqlBuilder.Append(combinedProps);
						sqlBuilder.AppendWindowsLine(", ");
					}
				}
				sqlBuilder.Append("rt_table.source_id source_id");
			}
			
			sqlBuilder.Append(" FROM ");
			sqlBuilder.Append(_permissions.GetSecuredFunctionClauseForItemType(null, itemType, queryDataInfo));
			sqlBuilder.Append(" AS it_table");
			InnovatorDatabase dbDirect = _db.InnDatabase;
			if (relationshipItemType != null)
			{
				// The criteria object gives both the parameters added to sqlParams and the
				// SqlClause appended after AND.
				var criteria = new ItemCriteria(_errorLookup, "rt_table.source_id", sourceIds);
				sqlParams.Add(criteria);
				
				sqlBuilder.Append(", ");
				sqlBuilder.Append(_permissions.GetSecuredFunctionClauseForItemType(null, relationshipItemType, queryDataInfo));
				sqlBuilder.Append(" AS rt_table");
				sqlBuilder.Append(" WHERE it_table.id = rt_table.related_id AND ");
				sqlBuilder.Append(criteria.SqlClause);
			}
			else
			{
				// Root lookup: only the first id is used.
				sqlBuilder.Append(" WHERE it_table.id = @id");
				sqlParams.Add("@id", InnovatorDataType.string_, sourceIds[0]);
			}

			//Sort result set based on id of anchor node
			sqlBuilder.Append(" ORDER BY ");
			// The source_id sort is what the per-parent grouping in GetItemTreeRecursive relies
			// on; with a single source all rows share it, so keyed_name alone orders them.
			if (relationshipItemType != null && sourceIds.Count > 1)
			{
				sqlBuilder.Append("rt_table").Append(".source_id, ");
			}
			sqlBuilder.Append("it_table").Append(".keyed_name");
			return dbDirect.ExecuteSelectCommand(sqlBuilder.ToString(), sqlParams);
		}

		/// <summary>
		/// Columns selected for every item; they match the fields filled by
		/// StructureItem(InnovatorDataSet).
		/// </summary>
		internal static readonly string[] RequiredPropertiesToSelect = { "id", "config_id", "generation", "keyed_name", "major_rev" };

		/// <summary>
		/// Builds aliased column text: {"name","state"} with "it_table" gives "it_table.name name,
		/// \r\nit_table.state state". Null or empty input, or an empty alias, gives an empty
		/// string, which callers check by Length.
		/// </summary>
		private static string CombinePropsForSelect(IList<string> propsArray, string tableAlias)
		{
			string returnVar = string.Empty;
			if (propsArray != null && propsArray.Count > 0 && !string.IsNullOrEmpty(tableAlias))
			{
				string[] strArrToReturn = new string[propsArray.Count];
				for (int i = 0; i < propsArray.Count; ++i)
				{
					string strPropName = propsArray[i];
					strArrToReturn[i] = tableAlias + "." + strPropName + " " + strPropName;
				}
				returnVar = string.Join(", \r\n", strArrToReturn);
			}

			return returnVar;
		}

		/// <summary>
		/// A non-polymorphic type returns only its own id. A polymorphic type returns the ids of
		/// its member types, limited to those whose names appear in polyItemSourcesToSelect.
		/// </summary>
		protected virtual string[] GetRelatedItemTypeIDsToCheck(string itemTypeId)
		{
			ItemTypeInfo itemType = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId);

			if (itemType.ImplementationType != ImplementationType.Polymorphic)
			{
				return new string[] { itemTypeId };
			}

			// Ids of the polymorphic type's member item types.
			string[] sourceIDs = itemType.MorphaeRelatedIds.ToArray();

			if (!this.polyItemSourcesToSelect.TryGetValue(itemType.Name, out string[] strArrUseOnlySourceIDs))
			{
				return sourceIDs;
			}

			for (int srcIdx = 0; srcIdx < sourceIDs.Length; ++srcIdx)
			{
				// Each member is looked up by id so its name can be checked against the filter
				// list.
				itemType = _cacheItemType.GetItemType(CriteriaType.Id, sourceIDs[srcIdx]);

				if (Array.IndexOf(strArrUseOnlySourceIDs, itemType.Name) == -1)
				{
					// A type not in the list is nulled rather than removed, so the caller has to
					// skip null entries.
					sourceIDs[srcIdx] = null;
				}
			}

			return sourceIDs;
		}
	}
}
