/*
 * Routes an item request to an action object that the factory builds from the request's action
 * attribute and the processor runs, and falls back to the generic method applier when the factory
 * returns null. Child relationships are split into xClass and general groups and applied in three
 * stages: the xClass relationships, then the xClass property update, then the general
 * relationships. Each stage stops the call once outDom holds a fault. Flags collected in
 * ApplyItemRelationshipsInstructions during that pass decide whether the source item type's unique
 * constraint and keyed name are rebuilt. Initialize must run before the relationship path reaches
 * the xClass update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
	/// <summary>
	/// Class to perform low level operation regarding applying `Item` part of query
	/// </summary>
	internal class ApplyItemActionHandlerInternal : IApplyItem
	{
		private readonly IApplyMethod _applyMethod;
		private readonly ICacheItemType _cacheItemType;
		private readonly IDatabase _database;
		private readonly IErrorLookup _errorLookup;
		private readonly IKeyedName _keyedName;
		/// <summary>
		/// Not readonly because it is only assigned when the _initialize delegate runs.
		/// </summary>
		private IUpdateItem _updateItem;
		private readonly IXProperties _xProperties;
		private readonly Action _initialize;
		private readonly IActionsFactory _actionsFactory;
		private readonly IActionProcessor _actionProcessor;

		public ApplyItemActionHandlerInternal(
				IApplyMethod applyMethod,
				ICacheItemType cacheItemType,
				IDatabase database,
				IErrorLookup errorLookup,
				IKeyedName keyedName,
				Func<IUpdateItem> updateItemFunc,
				IXProperties xProperties,
				IActionsFactory actionsFactory,
				IActionProcessor actionProcessor)
		{
			_applyMethod = applyMethod;
			_cacheItemType = cacheItemType;
			_database = database;
			_errorLookup = errorLookup;
			_keyedName = keyedName;
			_xProperties = xProperties;
			_actionsFactory = actionsFactory;
			_actionProcessor = actionProcessor;
			// The update-item dependency is created lazily, so _updateItem stays null until
			// Initialize invokes this delegate.
			_initialize = () => _updateItem = updateItemFunc.Invoke();
		}

		/// <summary>
		/// <para><b>impl</b></para> Desired method for item processing with one more request to cache and some other service containers. Use it instead of instantiation
		/// </summary>
		public void ApplyItem(XmlDocument inDom, XmlDocument outDom)
		{
			// A missing or empty action attribute becomes "skip" before the factory sees it.
			var action = GetActionString(inDom);

			var itemAction = _actionsFactory.CreateItemAction(action, inDom, outDom);
			if (itemAction != null)
			{
				_actionProcessor.Process(itemAction);
			}
			else
			{
				_applyMethod.Apply(inDom, outDom);
			}
		}

		public void ApplyItem(XmlDocument inDom, XmlDocument outDom, AddItemInternal.AddItemImplementationAdditionalInfo addItemAdditionalInfo, LockUnlock.LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo)
		{
			var action = GetActionString(inDom);

			var itemAction = _actionsFactory.CreateItemActionWithAdditionalInfo(action, inDom, outDom, addItemAdditionalInfo, lockUnlockItemAdditionalInfo);
			if (itemAction != null)
			{
				_actionProcessor.Process(itemAction);
			}
			else
			{
				// Falls back to the two-argument overload, which asks the factory again without
				// the extra info and then uses _applyMethod if that also yields nothing.
				ApplyItem(inDom, outDom);
			}
		}

		public void ApplyItemRelationships(XmlElement itemNode, XmlDocument outDom, bool ignorePermissions)
		{
			ApplyItemRelationships(itemNode, outDom, null, ignorePermissions);
		}

		public void ApplyItemRelationships(XmlElement itemNode, XmlDocument outDom, Func<IEnumerable<XmlElement>, bool> relationshipsHandler, bool ignorePermissions)
		{
			// Clearing outDom first means the fault checks below see only faults from this call.
			outDom?.RemoveAll();
			var sourceItInfo = _cacheItemType.GetItemType(itemNode);
			var sourceItemId = itemNode.GetAttribute("id");
			var sourceItemOldId = itemNode.GetAttribute("oldId");
			var applyItemRelsInstructions = new ApplyItemRelationshipsInstructions();
			if (relationshipsHandler == null)
			{
				// The default handler is the only code that gets the local instructions object, so
				// with a caller-supplied handler neither rebuild below can happen.
				relationshipsHandler = rels =>
					{
						ApplyItemRelationshipsImplementation(sourceItemId, sourceItemOldId, sourceItInfo, rels, outDom, applyItemRelsInstructions);
						return !Soap.HasAnyFault(outDom);
					};
			}
			// Only Item children of the first Relationships element are applied.
			var relationships = itemNode.SelectNodes("Relationships[1]/Item");

			// "Property" relationships get rank 1 and every other type int.MaxValue; OrderBy is
			// stable, so types [RelA, Property, RelB] become [Property, RelA, RelB].
			var generalRelsOrders = new Dictionary<string, int> { { "Property", 1 } };
			SplitRelationships(relationships, sourceItInfo.Name, out var xClassRels, out var generalRels);
			generalRels = SortGeneralRels(generalRels, generalRelsOrders);
			// xClass relationships go first; if they fault, the xClass property update and the
			// general relationships are skipped.
			if (!relationshipsHandler.Invoke(xClassRels))
			{
				return;
			}

			//update item-type xClasses
			_xProperties.XClassRelationshipsOnAfterApply(itemNode, sourceItInfo, _updateItem.GetDBCommandParameterForInsert, ignorePermissions);

			if (!relationshipsHandler.Invoke(generalRels))
			{
				return;
			}

			// Relationship actions set these flags through the shared instructions object while
			// the general pass runs.
			if (applyItemRelsInstructions.RebuildUniqueConstraintForItemType)
			{
				//some relationships are affected item type, so recreate the unique constraint
				_database.RebuildUniqueConstraintOnTable(_cacheItemType.GetItemType(CriteriaType.Id, sourceItemId));
			}

			if (applyItemRelsInstructions.RebuildKeyedNameOnItemType)
			{
				//some relationships are affected item type, so rebuild the keyed name
				_keyedName.RebuildKeyedName(new[] { _cacheItemType.GetItemType(CriteriaType.Id, sourceItemId).Name });
			}
		}

		internal void ApplyItemRelationshipsImplementation(string sourceItemId, string sourceItemOldId, ItemTypeInfo sourceItInfo, IEnumerable<XmlElement> relationships,
			XmlDocument outDom, ApplyItemRelationshipsInstructions applyItemRelsInstructions)
		{
			// One scratch document is reused for every relationship; a deep import means the
			// source_id, where and action edits below never touch the request document.
			var relDom = BaseXml.CreateNewXMLDocument();

			foreach (var rel in relationships)
			{
				var currentRelashionsip = rel;
				//copying outer XML from another XML doc worked incorrectly in some cases. <MA Thread="11792"/>
				relDom.RemoveAll();
				relDom.AppendChild(relDom.ImportNode(currentRelashionsip, true));

				currentRelashionsip = relDom.DocumentElement;

				// Each relationship is bound to the parent through source_id, whatever the request
				// sent.
				XmlItem.SetItemProperty(currentRelashionsip, "source_id", sourceItemId);
				ProcessWhereAttribute(currentRelashionsip, sourceItemOldId, sourceItemId);
				var action = GetRelActionString(currentRelashionsip);
				var relItInfo = _cacheItemType.GetItemType(currentRelashionsip);
				// A null result means the action has no relationship handler.
				var relItemAction = _actionsFactory.CreateItemRelashionshipAction(action, relDom, outDom, sourceItInfo, relItInfo, applyItemRelsInstructions);
				if (relItemAction == null)
				{
					var msg = _errorLookup.Lookup("ApplyItemRelationships_ActionNotSupported", action);
					Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, msg);
				}
				else
				{
					_actionProcessor.Process(relItemAction);
				}

				// Processing stops at the first fault, so later relationships are left unapplied.
				if (Soap.HasAnyFault(outDom))
				{
					return;
				}
			}
		}

		internal void Initialize()
		{
			_initialize();
		}

		internal static string PreprocessActionString(string actionString)
		{
			return !string.IsNullOrEmpty(actionString) ? actionString : "skip";
		}

		private void SplitRelationships(XmlNodeList relationships, string sourceItemTypeName, out List<XmlElement> xClassRelsContainer, out List<XmlElement> generalRelsContainer)
		{
			xClassRelsContainer = new List<XmlElement>();
			generalRelsContainer = new List<XmlElement>();
			foreach (XmlElement rel in relationships)
			{
				// A relationship counts as xClass when its item type name equals the source name
				// plus "_xClass", ignoring case; for source "Part", "part_xclass" matches.
				if (_cacheItemType.GetItemType(rel).Name.Equals(sourceItemTypeName + "_xClass", StringComparison.OrdinalIgnoreCase))
				{
					xClassRelsContainer.Add(rel);
				}
				else
				{
					generalRelsContainer.Add(rel);
				}
			}
		}

		private static List<XmlElement> SortGeneralRels(List<XmlElement> generalRels, Dictionary<string, int> generalRelsOrders)
		{
			return generalRels
				.OrderBy(e =>
				{
					var relType = e.GetAttribute("type");
					if (!generalRelsOrders.TryGetValue(relType, out var order))
					{
						order = int.MaxValue;
					}
					return order;
				})
				.ToList();
		}

		private string GetActionString(XmlDocument inDom)
		{
			var itemNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
			return PreprocessActionString(itemNode.GetAttribute("action"));
		}

		private static void ProcessWhereAttribute(XmlElement rel, string sourceItemOldId, string sourceItemId)
		{
			if (rel.HasAttribute("where"))
			{
				var where = rel.GetAttribute("where");
				if (!string.IsNullOrEmpty(where))
				{
					// Single quotes in the id are doubled before it goes into the where text. With
					// old id A and new id B, "related_id='A'" becomes "source_id='B' AND
					// (related_id='B')"; only quoted occurrences of the old id are replaced.
					var escapedSourceItemId = (sourceItemId ?? string.Empty).Replace("'", "''");
					// if old updated item has relationship on itself, and newly generated id is used within relationship request - it will throw exception about item not found
					if (!string.IsNullOrEmpty(sourceItemOldId))
					{
						where = where.Replace("'" + sourceItemOldId + "'", "'" + escapedSourceItemId + "'");
					}
					where = "source_id='" + escapedSourceItemId + "' AND (" + where + ")";
					rel.SetAttribute("where", where);
				}
			}
		}

		private static string GetRelActionString(XmlElement rel)
		{
			var action = rel.GetAttribute("action");
			// The defaulted "skip" is written back to the element, so the action built from relDom
			// reads the same value.
			if (string.IsNullOrEmpty(action))
			{
				action = "skip";
				rel.SetAttribute("action", action);
			}
			return action;
		}
	}

	/// <summary>
	/// Flags raised during relationship processing that tell ApplyItemRelationships to rebuild the
	/// source item type's unique constraint or keyed name.
	/// </summary>
	internal class ApplyItemRelationshipsInstructions
	{
		public bool RebuildUniqueConstraintForItemType { get; set; }
		public bool RebuildKeyedNameOnItemType { get; set; }
	}
}
