/*
 * Moves items along their life cycle maps and resets or reassigns their maps, writing the state
 * columns directly to the database. A promote request enters through one of the PromoteItem
 * overloads. These raise an onPromote server event and fall back to the default implementation
 * when no handler reports the event as handled. The default reads each item's state, picks an
 * allowed transition, runs pre methods and updates the rows through SetItemState, then queues post
 * methods and promote email on the transaction and records history. ResetLifecycle groups items by
 * current state and classification, and ResetLifecycle_DefaultImplementation computes their target
 * states and also writes them through SetItemState. Initialize must run before any path that uses
 * the transaction, version or workflow services, because those fields stay null until then.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Linq;
using Aras.Net;
using Aras.VisualBasic.CompilerServices;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.SoapActions;
using Aras.Mediator;
using Aras.Server.Core.MetaData.ItemType.Events.Default;

namespace Aras.Server.Core
{
	/// <summary>
	/// Implements ILifecycle on top of the cache, database, change tracker and event processor
	/// injected below, holding no per-request data except the three lazily resolved services.
	/// </summary>
	internal class LifecycleInternal : ILifecycle
	{
		private readonly ICache _cache;
		private readonly IDatabase _db;
		private readonly IErrorLookup _errorLookup;
		private readonly IGetItem _getItem;
		private readonly IChangeTracker _changeTracker;
		private readonly ILogonUserInfo _logonUserInfo;
		private readonly IPermissions _permissions;
		private ITransaction _transaction;
		private IVersionItem _versionItem;
		private readonly ICacheItemType _cacheItemType;
		private readonly ICacheLifecycle _cacheLifecycle;
		private readonly ICacheRelationshipType _cacheRelationshipType;
		private readonly ICacheTeam _cacheTeam;
		private readonly IInnovatorContext _contextII;
		private IWorkflow _workflow;
		private readonly IApplyMethod _applyMethod;
		/// <summary>
		/// Holds the three factory calls so the transaction, version item and workflow services are
		/// resolved when Initialize runs, not during construction.
		/// </summary>
		private readonly Action _initialize;
		private readonly IServerEvents _serverEvents;
		private readonly ISessionI18nProvider _sessionI18NProvider;
		private readonly ISoapActionNameTransformer _soapActionNameTransformer;
		private readonly IActionProcessor _actionProcessor;
		private int _arasNonExistingTransitionCounter;

		/// <summary>
		/// Stores the dependencies. The three Func parameters are not invoked here, only captured
		/// in _initialize, so _transaction, _versionItem and _workflow remain null after
		/// construction.
		/// </summary>
		public LifecycleInternal(
			IApplyMethod applyMethod, ICache cache, IDatabase db, IErrorLookup errorLookup, IGetItem getItem,
			ICacheItemType cacheItemType, ICacheLifecycle cacheLifecycle, ICacheRelationshipType cacheRelationshipType, ICacheTeam cacheTeam,
			IInnovatorContext contextII, IChangeTracker changeTracker, ILogonUserInfo logonUserInfo,
			IPermissions permissions, Func<ITransaction> transaction, Func<IVersionItem> versionItem, Func<IWorkflow> workflow, IServerEvents serverEvents,
			ISessionI18nProvider sessionI18NProvider, ISoapActionNameTransformer soapActionNameTransformer, IActionProcessor actionProcessor)
		{
			_applyMethod = applyMethod;
			_cache = cache;
			_cacheItemType = cacheItemType;
			_cacheLifecycle = cacheLifecycle;
			_cacheRelationshipType = cacheRelationshipType;
			_cacheTeam = cacheTeam;
			_contextII = contextII;
			_db = db;
			_errorLookup = errorLookup;
			_getItem = getItem;
			_changeTracker = changeTracker;
			_logonUserInfo = logonUserInfo;
			_permissions = permissions;
			_serverEvents = serverEvents;
			_sessionI18NProvider = sessionI18NProvider;
			_soapActionNameTransformer = soapActionNameTransformer;
			_actionProcessor = actionProcessor;
			
			_initialize = () =>
			{
				_transaction = transaction();
				_versionItem = versionItem();
				_workflow = workflow();
			};
		}

		/// <summary>
		/// Runs the captured factories. Each call invokes them again and replaces all three fields,
		/// so it should happen before promotions or state changes that reach the transaction,
		/// version item or workflow.
		/// </summary>
		internal void Initialize()
		{
			_initialize();
		}

		/// <summary>
		/// Fills outDom with the transitions the current user may take from the single requested
		/// item's current state, each with its id, comment and target state.
		/// </summary>
		public void GetItemNextStates(XmlDocument inDom, XmlDocument outDom)
		{
			XmlElement item = inDom.GetNotNullRequestItem(_errorLookup);
			ItemTypeInfo itemType = _cacheItemType.GetItemType(item);
			string notEmptyId = item.GetNotEmptyId(_errorLookup);
			outDom.MakeBordersImplementation();

			PromoteItemInfo promoteItemInfo;
			// A locked item or one with no current state ends the call quietly: no transitions are
			// filled and no fault is written, so callers see an empty answer instead of an error.
			try
			{
				promoteItemInfo = GetItemsToPromoteInfo(itemType, notEmptyId);
			}
			catch (CurrentStateIsNullException)
			{
				return;
			}
			catch (ItemIsLockedException)
			{
				return;
			}

			// CurrentStateId is the state id read from the item row, resolved here to the cached
			// state info.
			LifeCycleStateInfo currentStateInfo = _cacheLifecycle.GetLCSInfo(promoteItemInfo.CurrentStateId);
			// Transitions are loaded from the map that owns the current state (its SourceId). They
			// are kept only if they start at that state and AllowPromote accepts the item's
			// creator, manager, owner and team data against the current security permissions.
			List<string> transitions = _cacheLifecycle.GetLcTransitions(currentStateInfo.SourceId)
				.ToList()
				.Where(transition => transition.FromState == currentStateInfo && transition.AllowPromote(promoteItemInfo, _cacheTeam, _permissions.CurrentSecurityPermissions))
				.Select(transition => transition.Id)
				.ToList();
			
			// With no allowed transition, FillItem is never called and outDom keeps no
			// transitions.
			if (transitions.Count == 0) return;

			// The selection string limits each returned Life Cycle Transition to its id,
			// get_comment and a nested to_state carrying id, name, label and keyed_name.
			_getItem.FillItem(_cacheItemType.GetItemType(CriteriaType.Name, "Life Cycle Transition"), transitions, "id,get_comment,to_state(id,name,label,keyed_name)", null, null, null, null, outDom);
		}

		/// <summary>
		/// Takes the same parameters as PromoteItem_DefaultImplementation.
		/// </summary>
		internal delegate void PromoteItemDefaultImplementation(ItemTypeInfo itemType, ItemCriteria itemCriteria, string toStateName, string comments);

		private PromoteItemInfo GetItemsToPromoteInfo(ItemTypeInfo itemType, string id)
		{
			// Single-id form of the lookup: the criteria matches at most one row, so the first
			// dictionary entry is that item's info.
			return GetItemsToPromoteInfo(itemType, new ItemCriteria(_errorLookup, "[ID]", id)).FirstOrDefault().Value;
		}

		/// <summary>
		/// Reads the columns promotion needs for every row matching the criteria and keys the
		/// result by item id. The first locked row or the first row with an empty current_state
		/// throws, so a batch is rejected as a whole before anything is changed. For example, A in
		/// state S1 followed by a locked B raises ItemIsLockedException for B, and nothing is
		/// returned.
		/// </summary>
		private Dictionary<string, PromoteItemInfo> GetItemsToPromoteInfo(ItemTypeInfo itemType, ItemCriteria criteria)
		{
			var idNames = new[]
			{
				"id",
				"current_state",
				"locked_by_id",
				"managed_by_id",
				"created_by_id",
				"owned_by_id",
				"team_id"
			};

			IInnovatorDataSet dataSet = _getItem.GetItemInfoFromDatabase(itemType, idNames, criteria);
			string itemTypeName = itemType.Name;
			// The row count only sizes the dictionary; a repeated id would overwrite its earlier
			// entry.
			var idToCurrentStates = new Dictionary<string, PromoteItemInfo>(dataSet.RowsNumber);

			while (!dataSet.Eof)
			{

				string key = dataSet.GetValue<string>("id");
				// The lock check comes first, so a locked item that also lacks a state reports the
				// lock.
				if (!dataSet.IsNull("locked_by_id"))
				{
					throw ItemIsLockedException.Create(
						_errorLookup,
						new FailedItemDetails(itemTypeName, CriteriaType.Id, key));
				}

				string currentState = dataSet.GetValue<string>("current_state");
				if (string.IsNullOrEmpty(currentState))
				{
					// Unlike the lock error, this fault names the whole criteria rather than the
					// single failing id.
					throw ServerExceptionFactory.Create(
						_errorLookup, typeof(CurrentStateIsNullException),
						new FailedItemDetails(itemTypeName, criteria), _getItem);
				}
				// Keeps creator, manager, owner and team ids for AllowPromote, plus the current
				// state id used to group items by state.
				idToCurrentStates[key] = new PromoteItemInfo(
					dataSet.GetValue<string>("created_by_id"),
					dataSet.GetValue<string>("managed_by_id"),
					dataSet.GetValue<string>("owned_by_id"),
					dataSet.GetValue<string>("team_id"),
					currentState);

				dataSet.MoveNext();
			}
			return idToCurrentStates;
		}

		/// <summary>
		/// Convenience overload that wraps one id into an id list.
		/// </summary>
		public void PromoteItem(string type, string id, string toState, string comments)
		{
			PromoteItem(type, new[] { id }, toState, comments);
		}

		public void PromoteItem(string type, string[] idlist, string toState, string comments)
		{
			// The item type is resolved by name, and the criteria selects exactly the given ids.
			var itemType = _cacheItemType.GetItemType(CriteriaType.Name, type);
			var criteria = new ItemCriteria(_errorLookup, "[ID]", idlist);
			PromoteItem(itemType, criteria, toState, comments);
		}

		/// <summary>
		/// Raises onPromote and runs the default promote unless the event is handled.
		/// </summary>
		internal void PromoteItem(ItemTypeInfo itemType, ItemCriteria itemCriteria, string toState, string comments)
		{
			// The event item carries the type name plus the same id, idlist or where selector as
			// the criteria, so handlers can see which items are targeted.
			string itemEventMessage = string.Format(CultureInfo.InvariantCulture, "<Item type='{0}' />", itemType.Name);

			XmlDocument eventData = BaseXml.CreateNewXMLDocument();
			XmlHelper.LoadXml(eventData, itemEventMessage);
			setCriteriaWhere(eventData.DocumentElement, itemCriteria);

			// The default implementation travels in the arguments, so a handler can replace it,
			// wrap it or call it itself.
			var args = new OnPromoteEventArgs(itemType, itemCriteria, toState, comments, PromoteItem_DefaultImplementation);

			// When the processor returns true, the default promote is skipped entirely, and
			// whatever the handler did stands as the result.
			if (_actionProcessor.Process(new ExecuteOnXxxServerEvent(itemType, eventData, BaseXml.CreateNewXMLDocument(), "onPromote", EventSpecificData.OnPromote, args)))
				return;

			PromoteItem_DefaultImplementation(itemType, itemCriteria, toState, comments);
		}

		/// <summary>
		/// Copies the criteria value into the attribute that matches its kind. Any other criteria
		/// kind leaves the element without a selector.
		/// </summary>
		private static void setCriteriaWhere(XmlElement item, ItemCriteria criteria)
		{
			switch (criteria.CriteriaType)
			{
				case ItemCriteriaType.Id:
					item.SetAttribute("id", criteria.CriteriaValue);
					break;
				case ItemCriteriaType.Idlist:
					item.SetAttribute("idlist", criteria.CriteriaValue);
					break;
				case ItemCriteriaType.Where:
					item.SetAttribute("where", criteria.CriteriaValue);
					break;
			}
		}

		/// <summary>
		/// Validates every item first, then applies the promotion grouped by transition, then fires
		/// events and records history.
		/// </summary>
		private void PromoteItem_DefaultImplementation(ItemTypeInfo itemType, ItemCriteria itemCriteria, string toState, string comments)
		{
			// Here a missing target state is an argument error, whereas the XML entry point
			// answers the same case with a SOAP fault.
			if (string.IsNullOrEmpty(toState))
			{
				throw new ArgumentNullException("toState", _errorLookup.Lookup("PromoteItem_TargetStateNameNotFound"));
			}
			// An empty comment falls back to the target name: with toState "Released" and no
			// comments, history records "Released".
			if (string.IsNullOrEmpty(comments)) comments = toState;
			string itemTypeName = itemType.Name;
			
			// Used only to build the fault thrown when an item has no allowed transition.
			var legacySoap = BaseXml.CreateNewXMLDocument();
			Dictionary<string, PromoteItemInfo> itemPromoteInfo = GetItemsToPromoteInfo(itemType, itemCriteria);
			
			// Groups item ids by current state id so each state's transitions are loaded once. A
			// and B in S1 and C in S2 give {S1: [A, B], S2: [C]}.
			var idListByState = new Dictionary<string, List<string>>();
			foreach (var itemToPromote in itemPromoteInfo)
			{
				string stateName = itemToPromote.Value.CurrentStateId;
				idListByState.AddValueToList(stateName, itemToPromote.Key);
			}
			// This snapshot of ids drives the events, the change tracker and the itemDoc id list.
			string[] itemToPromoteIds = itemPromoteInfo.Keys.ToArray();
			
			var transitionsForPromote = new Dictionary<string, LifeCycleTransitionInfo>();
			var idListByTransition = new Dictionary<LifeCycleTransitionInfo, List<string>>();

			foreach (KeyValuePair<string, List<string>> currentStateAndIdlist in idListByState)
			{
				string currentStateId = currentStateAndIdlist.Key;
				LifeCycleStateInfo currentStateInfo = _cacheLifecycle.GetLCSInfo(currentStateId);
				// These are all transitions of the map that owns the state. The filter below
				// narrows them to this state and the requested target.
				var stateTransitions = _cacheLifecycle.GetLcTransitions(currentStateInfo.SourceId).ToList();
				for (int i = 0; i < currentStateAndIdlist.Value.Count; i++)
				{
					string id = currentStateAndIdlist.Value[i];
					PromoteItemInfo promoteItemInfo = itemPromoteInfo[id];
					bool wasAllowed = false;

					// The target is matched by state name, ignoring case ("released" matches
					// "Released"); the origin is matched by state id. A transition without a
					// ToState never matches.
					List<LifeCycleTransitionInfo> promotingTransitions = stateTransitions.Where(transitionInfo =>
							string.Equals(transitionInfo.ToState?.Name, toState, StringComparison.OrdinalIgnoreCase)
							&& string.Equals(transitionInfo.FromState.Id, currentStateId, StringComparison.OrdinalIgnoreCase))
						.ToList();

					// The first allowed transition in list order wins. The break keeps exactly one
					// transition per item even when several lead to the same target.
					for (int j = 0; j < promotingTransitions.Count; j++)
					{
						LifeCycleTransitionInfo transitionInfo = promotingTransitions[j];
						if (transitionInfo.AllowPromote(promoteItemInfo, _cacheTeam, _permissions.CurrentSecurityPermissions))
						{
							wasAllowed = true;
							// Items that share a transition are batched, so that transition's
							// methods, row update and email run once for the whole batch.
							if (!idListByTransition.ContainsKey(transitionInfo))
							{
								idListByTransition.Add(transitionInfo, new List<string>());
							}
							transitionsForPromote[id] = transitionInfo;
							idListByTransition[transitionInfo].Add(id);
							break;
						}
					}

					// A single item without an allowed transition aborts the whole promote before
					// any event, history entry or database change. The fault names the item type,
					// current state and target.
					if (!wasAllowed)
					{
						Soap.SetErrorMessage(
							legacySoap,
							FaultCodes.Aras_GeneralServerFault,
							_errorLookup.Lookup("PromoteItem_InternalErrorTransitionNotFound", itemTypeName, currentStateInfo.KeyedName, toState),
							string.Concat("LifeCycle: PromoteItem: Transition to promote ", itemTypeName, " from ",
								currentStateInfo.KeyedName, " to ", toState, " not found"));
						throw new InnovatorServerException(legacySoap);
					}
				}
			}

			// Lists every item being promoted and is reused as the item for both the before and
			// after events.
			XmlDocument itemDoc = BaseXml.CreateNewXMLDocument();
			XmlHelper.LoadXml(itemDoc, string.Format(CultureInfo.InvariantCulture, "<Item type='{0}' idlist='{1}' />", itemType.Name, string.Join(",", itemToPromoteIds)));

			var onBeforePromoteArgs = new OnBeforePromoteEventArgs(transitionsForPromote);
			// The return value is ignored here. The event runs after all items are validated but
			// before history capture and updates, and it receives the chosen transition per item
			// id.
			_actionProcessor.Process(new ExecuteOnXxxServerEvent(itemType, itemDoc, BaseXml.CreateNewXMLDocument(), "onBeforePromote", EventSpecificData.OnBeforePromote, onBeforePromoteArgs));

			// History capture starts with all ids before any row changes. The returned state is
			// handed to AfterAction once every transition has been applied.
			IActionState actionState = _changeTracker.BeforeAction(ChangeTracker.Actions.Promote, itemType, itemToPromoteIds);

			foreach (LifeCycleTransitionInfo transition in idListByTransition.Keys)
			{
				if (idListByTransition[transition].Count == 0) continue;

				string transitionTemplate = null;
				// The transition XML is built only when a pre or post method exists, because
				// PromoteItem_PreAndPostMethods returns before using it when its method is null.
				// The to_state keyed_name attribute takes the requested toState text.
				if (transition.PreMethod != null || transition.PostMethod != null)
				{
					transitionTemplate = string.Format(CultureInfo.InvariantCulture, "<transition>" +
						"\t<Item type='Life Cycle Transition' id='{0}'>" +
						"\t\t<from_state keyed_name='{1}' type='Life Cycle State'>{2}</from_state>" +
						"\t\t<to_state keyed_name='{3}' type='Life Cycle State'>{4}</to_state>" +
						"\t\t<role keyed_name='{5}' type='Identity'>{6}</role>" +
						"\t</Item>" +
						"</transition>", transition.Id, transition.FromState.KeyedName, transition.FromState.Id, toState, transition.ToState.Id, transition.Role.KeyedName, transition.Role.Id);
				}

				// Order per transition: run the pre method on every item, update the rows, queue
				// the post method, then queue the promote email. A pre-method fault throws before
				// this transition's rows change.
				PromoteItem_PreAndPostMethods(itemType, transition.PreMethod, true, idListByTransition[transition], transitionTemplate, transition.Id, transition.ToState.Id);

				// The transition id is passed, so SetItemState does not queue its own promote
				// email; the call below does it instead.
				SetItemState(itemType, idListByTransition[transition], transition.Id, transition.ToState.Id, new SetItemStateInstructions());

				PromoteItem_PreAndPostMethods(itemType, transition.PostMethod, false, idListByTransition[transition], transitionTemplate, transition.Id, transition.ToState.Id);

				_transaction.TransactionAddPromoteEmail(
					transition.ToState.Id,
					transition.Id,
					"<Item type='" + itemTypeName + "' idlist='" + string.Join(",", idListByTransition[transition]) + "' />");
			}

			// Closes the history capture started above, with the comments as the promote
			// parameters.
			_changeTracker.AfterAction(ChangeTracker.Actions.Promote, itemType, itemToPromoteIds, new History.PromoteParams(comments), actionState);

			var onAfterPromoteArgs = new OnAfterPromoteEventArgs(transitionsForPromote);
			// Fires after all transitions are applied, with the same per-item transition map as
			// the before event.
			_actionProcessor.Process(new ExecuteOnXxxServerEvent(itemType, itemDoc, BaseXml.CreateNewXMLDocument(), "onAfterPromote", EventSpecificData.OnAfterPromote, onAfterPromoteArgs));
		}

		/// <summary>
		/// XML entry point. The target state and optional comments come from child elements of the
		/// request item, and the result is written as a SOAP response.
		/// </summary>
		public void PromoteItem(XmlDocument inDom, XmlDocument outDom)
		{
			if (inDom == null) throw new ArgumentNullException("inDom");
			if (outDom == null) throw new ArgumentNullException("outDom");

			// Clearing outDom first leaves either the fault or the Ok message as its only content.
			outDom.RemoveAll();
			XmlElement item = inDom.GetNotNullRequestItem(_errorLookup);
			ItemTypeInfo itemType = _cacheItemType.GetItemType(item);

			// The criteria is taken from the request item itself rather than from a plain id list.
			var criteria = new ItemCriteria(_errorLookup, "[ID]", item);
			string toState = BaseXml.GetNodeElement(item, "state");

			// A missing state element is answered with a fault in outDom instead of an exception.
			if (string.IsNullOrEmpty(toState))
			{
				Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("PromoteItem_TargetStateNameNotFound"), "LifeCycle: PromoteItem: GetItemProperty of state returned an empty String.");
				return;
			}

			// An absent comments element falls back to the target name. An empty one is replaced
			// later by the default implementation.
			string comments = BaseXml.GetNodeElement(item, "comments") ?? toState;

			PromoteItem(itemType, criteria, toState, comments);
			// Reached only when the promote did not throw; the response uses the decoded
			// SOAPACTION header.
			Soap.MakeResponseMessage(outDom, "Ok.", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
		}

		/// <summary>
		/// Pre methods run immediately on each item, while post methods are only queued on the
		/// transaction. Both receive the item with the transition XML appended.
		/// </summary>
		private void PromoteItem_PreAndPostMethods(ItemTypeInfo itemType, CacheMethodInfo methodInfo, bool isPreMethod,
			IList<string> idlist, string transitionTemplate, string transitionId, string toStateId)
		{
			if (methodInfo == null) return;

			// Re-reads the items so each method sees their current properties. A fault in that
			// read aborts the promotion.
			XmlDocument items = _getItem.GetItem(itemType, idlist.ToArray(), null, null, null, null);
			if (Soap.HasAnyFault(items))
			{
				throw new InnovatorServerException(items);
			}
			// The result is keyed by id, so the loop below follows the order of idlist.
			Dictionary<string, XmlNode> orderedItems = GetItemInternal.OrderResult(itemType, idlist, items);
			
			XmlDocument methodArgs = BaseXml.CreateNewXMLDocument();
			var methodResult = BaseXml.CreateNewXMLDocument();
			for (int i = 0; i < idlist.Count; i++)
			{
				XmlElement item = (XmlElement)orderedItems[idlist[i]];

				// Append the transition information into the method arguments.
				XPathNavigator transitionInfo = item.CreateNavigator();
				// Appends the transition XML inside each item element before it is used either
				// way.
				transitionInfo.AppendChild(transitionTemplate);

				if (isPreMethod)
				{
					// The action attribute names the method to apply. methodArgs is cleared and
					// reused, so it holds only the current item.
					item.SetAttribute("action", methodInfo.Name);
					methodArgs.RemoveAll();
					methodArgs.AppendChild(methodArgs.ImportNode(item, true));
					// Any fault in the method result stops the whole promote, including the
					// remaining items of this transition.
					_applyMethod.ApplyMethodInternal(methodArgs, methodResult);
					if (Soap.HasAnyFault(methodResult))
					{
						throw new InnovatorServerException(methodResult);
					}
					continue;
				}
				// Post methods receive the item, method name, target state id and transition id
				// and run later through the transaction.
				_transaction.TransactionAddPostMethod(item, methodInfo.Name, toStateId, transitionId);
			}
		}

		/// <summary>
		/// Resets items to the start state of the map they are currently in. It requires admin
		/// rights, records history and returns the full items.
		/// </summary>
		public void ResetLifecycle(XmlDocument inDom, XmlDocument outDom)
		{
			ResetLifecycle(
				inDom,
				outDom,
				ResetDefaultLifecycleInfo.LifecycleResetType.DoResetToStartStateOfCurrentMap,
				false,
				true);
		}


		/// <summary>
		/// Moves items to the start state of their default map, chosen by classification, with the
		/// same admin check, history and full-item result.
		/// </summary>
		public void SetDefaultLifecycle(XmlDocument inDom, XmlDocument outDom)
		{
			ResetLifecycle(
				inDom,
				outDom,
				ResetDefaultLifecycleInfo.LifecycleResetType.DoResetToStartStateOfDefaultMap,
				false,
				true);
		}

		/// <summary>
		/// Variant that passes temporaryFlag through and returns only an id-list element. The ref
		/// parameters are not reassigned.
		/// </summary>
		public void SetDefaultLifecycle(ref XmlDocument inDom, ref XmlDocument outDom, bool temporaryFlag)
		{
			ResetLifecycle(
				inDom,
				outDom,
				ResetDefaultLifecycleInfo.LifecycleResetType.DoResetToStartStateOfDefaultMap,
				temporaryFlag,
				false);
		}

		/// <summary>
		/// Reads each item's state and classification, resets them in groups, then writes either
		/// the items or an id list into outDom.
		/// </summary>
		public void ResetLifecycle(XmlDocument inDom, XmlDocument outDom, ResetDefaultLifecycleInfo.LifecycleResetType resetType,
		 bool temporaryFlag, bool doGetItem)
		{
			// Setting temporaryFlag skips the root or admin check, and later it also skips
			// history.
			if (!temporaryFlag && !_permissions.CurrentSecurityPermissions.UserHasRootOrAdminIdentity()) 
				throw InsufficientPermissionsException.Create(_errorLookup, null);

			XmlElement item = inDom.GetNotNullRequestItem(_errorLookup);
			ItemTypeInfo itemType = _cacheItemType.GetItemType(item);
			// The "[i]" prefix matches the alias i used in the query below.
			var criteria = new ItemCriteria(_errorLookup, "[i].[ID]", item);

			XmlHelper.LoadXml(outDom, "<AML/>");

			InnovatorDatabase database = _db.InnDatabase;
			outDom.MakeBordersImplementation();

			// Only id, current_state and classification are needed to group the items and pick
			// their target state.
			string sqlClause = FormattableString.Invariant($@"SELECT i.id id, i.current_state current_state, i.classification classification
FROM {database.QuoteName(itemType.InstanceData)} i
WHERE {criteria.SqlClause}");

			var parameters = new InnovatorDBCommandParameterCollection(criteria);
			IInnovatorDataSet dataSet = database.ExecuteSelectCommand(sqlClause, parameters);

			// Groups ids by (state, classification). Two items in S1 classed "Mechanical" and one
			// in S1 without a class form two groups.
			var stateClassificationPerItem = new Dictionary<Tuple<string, string>, HashSet<string>>();

			while (!dataSet.Eof)
			{
				string currentState = dataSet.GetValue<string>("current_state");
				// A null state becomes an empty key, so items without a state still form a group.
				if (currentState == null)
					currentState = string.Empty;

				string itemId = dataSet.GetValue<string>("id");
				string classification = dataSet.GetValue<string>("classification") ?? string.Empty;

				var key = Tuple.Create(currentState, classification);
				HashSet<string> itemsIdlist;
				if (stateClassificationPerItem.TryGetValue(key, out itemsIdlist))
				{
					itemsIdlist.Add(itemId);
				}
				else
				{
					stateClassificationPerItem.Add(key, new HashSet<string> { itemId });
				}
				dataSet.MoveNext();
			}
			Dictionary<string, ResetDefaultLifecycleInfo> resetInfoDictByItem = ResetLifecycle_DefaultImplementation(
				itemType, stateClassificationPerItem, resetType, temporaryFlag);

			var itemIdlist = BaseXml.CreateNewXMLDocument();
			XmlHelper.LoadXml(itemIdlist, "<Item type='" + itemType.Name + "' />");
			itemIdlist.DocumentElement.SetAttribute("idlist", string.Join(",", resetInfoDictByItem.Keys));
			// With doGetItem the full items replace outDom. Otherwise outDom holds only the bare
			// Item element with its idlist.
			if (doGetItem)
			{
				_getItem.GetItem(itemIdlist, outDom);
			}
			else
			{
				outDom.RemoveAll();
				outDom.AppendChild(outDom.ImportNode(itemIdlist.DocumentElement, true));
			}
		}

		/// <summary>
		/// Returns dictionary "ItemId"-"before after info"
		/// </summary>
		public Dictionary<string, ResetDefaultLifecycleInfo> ResetLifecycle_DefaultImplementation(ItemTypeInfo itemType,
			Dictionary<Tuple<string, string>, HashSet<string>> itemsToProcess, ResetDefaultLifecycleInfo.LifecycleResetType resetType, bool temporaryFlag)
		{
			// Resolves a target state and map for each (state, classification) group, updates the
			// rows per group, records history unless the reset is temporary, and fires
			// onAfterResetLifecycle.
			bool doResetToStartStateOfCurrentMap = resetType == ResetDefaultLifecycleInfo.LifecycleResetType.DoResetToStartStateOfCurrentMap;
			// Keyed by list instance, so each input group stays its own entry even when two groups
			// compute equal values.
			var itemsGroupedByResetInfo = new Dictionary<List<string>, ResetDefaultLifecycleInfo>();
			var resetInfoDictByItem = new Dictionary<string, ResetDefaultLifecycleInfo>();

			foreach (KeyValuePair<Tuple<string, string>, HashSet<string>> pair in itemsToProcess)
			{
				LifeCycleMapInfo oldLcMapInfo = null;
				string stateToResetFromId = pair.Key.Item1;
				LifeCycleStateInfo stateToResetFrom = _cacheLifecycle.GetLCSInfo(stateToResetFromId);
				// When no state info is found, no old map is known and the old map id below
				// becomes empty.
				if (stateToResetFrom != null)
				{
					oldLcMapInfo = _cacheLifecycle.GetLcMap(stateToResetFrom.SourceId);
				}

				LifeCycleStateInfo resetToState = null;
				var itemIds = pair.Value.ToList();
				// prepare reset info
				var resetInfo = new ResetDefaultLifecycleInfo();
				resetInfo.OldLifecycleStateId = stateToResetFromId;
				resetInfo.OldLifecycleId = oldLcMapInfo?.Id ?? string.Empty;
				// New values start as copies of the old ones. The state id is always overwritten
				// below; the map id changes only when a default map is found.
				resetInfo.NewLifecycleStateId = resetInfo.OldLifecycleStateId;
				resetInfo.NewLifecycleId = resetInfo.OldLifecycleId;

				if (doResetToStartStateOfCurrentMap)
				{
					// With no map or no start state, resetToState stays null, and the items end up
					// with no state.
					if (oldLcMapInfo != null && !string.IsNullOrEmpty(oldLcMapInfo.StartStateID))
					{
						resetToState = _cacheLifecycle.GetLCSInfo(oldLcMapInfo.StartStateID);
					}
				}
				else
				{
					// The default map depends on the group's classification and is resolved
					// through the action processor.
					LifeCycleMapInfo mapInfo = itemType.GetDefaultLcMap(_actionProcessor, pair.Key.Item2);
					if (mapInfo != null)
					{
						resetToState = _cacheLifecycle.GetLCSInfo(mapInfo.StartStateID);
						resetInfo.NewLifecycleId = mapInfo.Id;
					}
				}

				// Example: an item in S1 of map M1 whose start state is S0 gets new state S0 and
				// map M1. With no default map found, the new state is empty and the map id is
				// unchanged.
				if (resetToState == null)
				{
					resetInfo.NewLifecycleStateId = string.Empty;
				}
				else
				{
					resetInfo.NewLifecycleStateId = resetToState.Id;
				}

				itemsGroupedByResetInfo.Add(itemIds, resetInfo);
				// Every item id points to its group's shared resetInfo object; an id appearing in
				// two groups would make Add throw.
				itemIds.ForEach(id => resetInfoDictByItem.Add(id, resetInfo));
			}

			// The history action follows the reset type, and GetActionParams4History uses it to
			// decide whether state names or map names are compared.
			ChangeTracker.Actions changeTrackerAction = doResetToStartStateOfCurrentMap
				? ChangeTracker.Actions.ResetLifeCycleState
				: ChangeTracker.Actions.SetDefaultLifecycle;
			IActionState actionState = null;

			// Temporary resets leave no history, so actionState stays null and AfterAction is
			// never called.
			if (!temporaryFlag)
			{
				// save changes to History
				actionState = _changeTracker.BeforeAction(changeTrackerAction,
					itemType, resetInfoDictByItem.Keys.ToArray());
			}

			foreach (KeyValuePair<List<string>, ResetDefaultLifecycleInfo> pair in itemsGroupedByResetInfo)
			{
				ResetDefaultLifecycleInfo resetInfo = pair.Value;
				List<string> sameSourceIdIds = pair.Key;

				// update
				SetItemState(itemType, sameSourceIdIds, null, resetInfo.NewLifecycleStateId, new SetItemStateInstructions());

				if (!temporaryFlag)
				{
					// The parameters can be null when nothing relevant changed for this action.
					var params4History = GetActionParams4History(
						changeTrackerAction,
						resetInfo.OldLifecycleStateId,
						resetInfo.NewLifecycleStateId,
						resetInfo.OldLifecycleId,
						resetInfo.NewLifecycleId);

					// save items changes to History
					_changeTracker.AfterAction(changeTrackerAction, itemType, sameSourceIdIds.ToArray(),
						params4History, actionState);
				}
			}
			// The event fires for temporary resets too, with every processed id and the per-item
			// reset info.
			var itemIdlist = BaseXml.CreateNewXMLDocument();
			XmlHelper.LoadXml(itemIdlist, "<Item type='" + itemType.Name + "' />");
			itemIdlist.DocumentElement.SetAttribute("idlist", string.Join(",", resetInfoDictByItem.Keys));
			var onAfterResetLifecycleArgs = new OnAfterResetLifecycleEventArgs(resetInfoDictByItem, resetType);
			_actionProcessor.Process(new ExecuteOnXxxServerEvent(
				itemType,
				itemIdlist, 
				BaseXml.CreateNewXMLDocument(), 
				"onAfterResetLifecycle",
				EventSpecificData.OnAfterResetLifecycle,
				onAfterResetLifecycleArgs));
			return resetInfoDictByItem;
		}

		public LifeCycleMapInfo GetLcMapById(string id)
		{
			return _cacheLifecycle.GetLcMap(id);
		}

		/// <summary>
		/// Builds the history parameters, turning ids into names, and returns null when the
		/// compared values are equal. For ResetLifeCycleState only state ids count: S1 to S1 gives
		/// null, while S1 to empty gives (name of S1, ""). For other actions only the map ids are
		/// compared.
		/// </summary>
		public ChangeTracker.ActionCommentParams GetActionParams4History(ChangeTracker.Actions act, string oldStateId, string newStateId, string oldLcMapId, string newLcMapId)
		{
			ChangeTracker.ActionCommentParams params4History = null;
			if (act == ChangeTracker.Actions.ResetLifeCycleState)
			{
				if (!string.Equals(oldStateId, newStateId, StringComparison.Ordinal))
				{
					// An empty id stays empty instead of being looked up.
					if (!string.IsNullOrEmpty(oldStateId))
					{
						oldStateId = _cacheLifecycle.GetLCSInfo(oldStateId).Name;
					}
					if (!string.IsNullOrEmpty(newStateId))
					{
						newStateId = _cacheLifecycle.GetLCSInfo(newStateId).Name;
					}
					params4History = new History.ResetLifeCycleStateParams(oldStateId, newStateId);
				}
			}
			else
			{
				if (!string.Equals(oldLcMapId, newLcMapId, StringComparison.Ordinal))
				{
					if (!string.IsNullOrEmpty(oldLcMapId))
					{
						oldLcMapId = _cacheLifecycle.GetLcMap(oldLcMapId).Name;
					}
					if (!string.IsNullOrEmpty(newLcMapId))
					{
						newLcMapId = _cacheLifecycle.GetLcMap(newLcMapId).Name;
					}
					params4History = new History.SetDefaultLifecycle(oldLcMapId, newLcMapId);
				}
			}
			return params4History;
		}

		/// <summary>
		/// Writes a new state to every listed row, then refreshes cache, relationships, email and
		/// workflow to match. It throws before the update for an unknown state id or an invalid
		/// effective date.
		/// </summary>
		public void SetItemState(ItemTypeInfo itemTypeDef, IList<string> idlist, string transitionId,
			string newStateId, SetItemStateInstructions instructions)
		{
			string itemTypeName = itemTypeDef.Name;

			bool transitionIsEmpty = string.IsNullOrEmpty(transitionId);
			if (transitionIsEmpty)
			{
				++_arasNonExistingTransitionCounter;
			}
			LifeCycleStateInfo resetToState;
			if (string.IsNullOrEmpty(newStateId))
			{
				// An empty target clears current_state to null. The empty state info supplies the
				// name and flags written below.
				newStateId = null;
				resetToState = LifeCycleStateInfo.CreateEmpty();
			}
			else
			{
				resetToState = _cacheLifecycle.GetLCSInfo(newStateId);
				if (resetToState == null)
				{
					// An unknown state id throws before any row is touched.
					throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails("Life Cycle State", CriteriaType.Id, newStateId));
				}
			}

			// Before setting a new life cycle state we need to make sure that the release date is before the effective date (if either exist).
			SetItemState_ValidateDates(itemTypeDef, idlist, resetToState);

			var criteria = new ItemCriteria(_errorLookup, "[ID]", idlist);

			// Besides the state id and name, the release and lock flags come from the target
			// state, and the modifier and time are stamped.
			string sql = "UPDATE " + itemTypeDef.TableName(_db.InnDatabase) + Environment.NewLine +
				  "SET    current_state = @current_state, " + Environment.NewLine +
				  "state = @state, " + Environment.NewLine +
				  "is_released = @is_released, " + Environment.NewLine +
				  "not_lockable = @not_lockable, " + Environment.NewLine +
				  "modified_by_id = @modified_by_id, " + Environment.NewLine +
				  "modified_on = @utcNow";

			var parameters = new InnovatorDBCommandParameterCollection(criteria)
			{
				{"@current_state", InnovatorDataType.item_, newStateId},
				{"@state", InnovatorDataType.string_, resetToState.Name},
				{"@is_released", InnovatorDataType.boolean_, resetToState.SetIsReleased ? "1" : "0"},
				{"@not_lockable", InnovatorDataType.boolean_, resetToState.SetNotLockable ? "1" : "0"},
				{"@modified_by_id", InnovatorDataType.item_, _logonUserInfo.ArasUserId}
			};

			// A state permission also replaces the row permission and is pushed to related rows.
			string permissionId = resetToState.StatePermissionId;
			if (!string.IsNullOrEmpty(permissionId))
			{
				sql += ", permission_id=@permission_id";
				parameters.Add("@permission_id", InnovatorDataType.item_, permissionId);

				//relationships with data src vals should have the same state permission
				_permissions.UpdateRelationshipsPerms(itemTypeDef.Id, idlist.ToArray(), permissionId, true, new Dictionary<string, string>());
			}

			// The versioning discipline may add further SET clauses and register its own
			// parameters in the shared collection.
			string sqlToSetVersionPropertiesOnPromote = itemTypeDef.VersioningDiscipline.GetSqlToSetVersionPropertiesOnPromote(resetToState,
				instructions, _db.InnDatabase, parameters);
			if (!string.IsNullOrEmpty(sqlToSetVersionPropertiesOnPromote))
			{
				sql += ", " + sqlToSetVersionPropertiesOnPromote;
			}

			// The WHERE clause comes last because the SET list above may still grow.
			sql += " WHERE " + criteria.SqlClause;

			parameters.Add("@utcNow", InnovatorDataType.date_, DateTime.UtcNow);
			_db.InnDatabase.ExecuteSQL(sql, parameters);
			// The cached copies of these items are cleared after the update.
			_cache.ClearCachedItem(itemTypeName, idlist.ToArray());
			// Relationship behavior and floating are adjusted only after the rows hold their new
			// state.
			SetItemState_UpdateRelationshipsBehaviorAndRelatedId(itemTypeDef, idlist, resetToState);

			// Email is queued here only for a direct state set without a transition; promotions
			// queue it themselves. A false return from the transaction becomes a server fault.
			if (newStateId != null && transitionIsEmpty && !_transaction.TransactionAddPromoteEmail(newStateId, string.Empty,
				$"<Item type='{itemTypeName}' idlist='{string.Join(",", idlist)}'/>"))
			{
				XmlDocument doc = BaseXml.CreateNewXMLDocument();
				string message = _errorLookup.Lookup("SetItemState_FailedGetItemTypeDetail", itemTypeName);
				Soap.SetErrorMessage(doc, FaultCodes.Aras_GeneralServerFault, message);
				throw new InnovatorServerException(doc);
			}

			// A state with a workflow starts it for every listed item.
			if (!string.IsNullOrEmpty(resetToState.Workflow))
			{
				_workflow.StartWorkflow(itemTypeDef, idlist, resetToState.Workflow);
			}
		}

		/// <summary>
		/// Validates the given scanned item if it is releasable or not, based on its effective and release date's value.
		/// </summary>
		/// <param name="itemTypeDef">The scanned item type</param>
		/// <param name="idlist">The scanned item's Id which will be validated</param>
		/// <param name="lifeCycleState">The scanned item's life cycle data, including IsReleased cell</param>
		internal void SetItemState_ValidateDates(ItemTypeInfo itemTypeDef, IList<string> idlist, LifeCycleStateInfo lifeCycleState)
		{
			// Only versionable types moving into a releasing state are checked; everything else
			// passes.
			if (!itemTypeDef.IsVersionable || !lifeCycleState.SetIsReleased)
			{
				return;
			}

			var criteria = new ItemCriteria(_errorLookup, "[ID]", idlist);

			// Select the item(s) that have an effective date and are not yet released along with their effective/release dates.
			string sql = "SELECT [ID], " + Environment.NewLine +
				"[RELEASE_DATE], " + Environment.NewLine +
				"[EFFECTIVE_DATE] " + Environment.NewLine +
				"FROM   " + _db.InnDatabase.QuoteName(itemTypeDef.InstanceData) + Environment.NewLine +
				"WHERE  [EFFECTIVE_DATE] IS NOT NULL " + Environment.NewLine +
				"AND " + _db.InnDatabase.sqlNull() + "([IS_RELEASED], @str_zero) = @is_released " + Environment.NewLine +
				"AND " + criteria.SqlClause;

			// NULL values in IS_RELEASED are compared as "0", so never-released rows are checked
			// as well.
			var parameters = new InnovatorDBCommandParameterCollection(criteria)
			{
				{ "@is_released", InnovatorDataType.boolean_, "0" },
				{ "@str_zero", InnovatorDataType.string_, "0" }
			};

			IInnovatorDataSet results = _db.InnDatabase.ExecuteSelectCommand(sql, parameters);

			// Loop through our list of results and validate the effective and release dates.
			while (!results.Eof)
			{
				string id = results.GetValue<string>("id");

				// Milliseconds are trimmed from both dates so they compare at whole-second
				// precision.
				DateTime effectiveDate = Conversions.ToDate(results["effective_date"]);
				effectiveDate = effectiveDate.AddMilliseconds(0 - effectiveDate.Millisecond);// Dates are stored in sql's native format so we need to trim the milliseconds off to validate the date.

				// If the release date is not defined then use UtcNow as our default release date.
				bool releaseDateExists = !results.IsNull("release_date");

				DateTime releaseDate;
				if (releaseDateExists)
				{
					releaseDate = Conversions.ToDate(results["release_date"]);
					releaseDate = releaseDate.AddMilliseconds(0 - releaseDate.Millisecond);// Dates are stored in sql's native format so we need to trim the milliseconds off to validate the date.
				}
				else
				{
					// Example: with no release date, an effective date before today's UTC date
					// fails with LessThanToday, while an effective date equal to today passes.
					releaseDate = DateTime.UtcNow.Date; // Exclude the time component from the date.
				}

				// Validate the item.
				if (effectiveDate < releaseDate)
				{
					// The reason reflects whether the effective date was compared with a stored
					// release date or with today.
					var failureReason = releaseDateExists
						? InvalidEffectiveDateValueException.FailureReason.LessThanReleaseDate
						: InvalidEffectiveDateValueException.FailureReason.LessThanToday;
					throw InvalidEffectiveDateValueException.Create(
						_errorLookup, failureReason, effectiveDate, 
						new FailedItemDetails(itemTypeDef.Name, CriteriaType.Id, id), 
						_sessionI18NProvider.GetSessionI18nContext());
				}
				results.MoveNext();
			}
		}

		/// <summary>
		/// Applies the state's item behavior to the relationships of the given items and floats
		/// their related items when the state requires it.
		/// </summary>
		private void SetItemState_UpdateRelationshipsBehaviorAndRelatedId(ItemTypeInfo itemType, IList<string> sourceIds, LifeCycleStateInfo lifeCycleState)
		{
			// A state without a behavior leaves relationships untouched.
			if (string.IsNullOrEmpty(lifeCycleState.ItemBehavior)) return;

			var typedRels = _cacheRelationshipType.GetRelTypesList(itemType.Id, true);

			var relshipsInfo = new List<string>(typedRels.Count);
			
			// One criteria and parameter collection are shared by every sub-select and the outer
			// query.
			var mainCriteria = new ItemCriteria(_errorLookup, null, sourceIds);
			var parameters = new InnovatorDBCommandParameterCollection(mainCriteria);
			
			for (int i = 0; i < typedRels.Count; i++)
			{
				RelationshipTypeInfo relTypeInfo = typedRels[i];
				string index = Conversions.ToString(i);
				// Each sub-select tags its rows with a unique parameter holding its position. With
				// three relationship types, rows carry 0, 1 or 2, which index typedRels below.
				string indexRef = parameters.AddUnique("index", InnovatorDataType.string_, index);
				relshipsInfo.Add(
					$"SELECT [ID], {Environment.NewLine}" +
					$"[SOURCE_ID], {Environment.NewLine}" +
					$"[RELATED_ID], {Environment.NewLine}" +
					$"{indexRef} as relship_idx {Environment.NewLine}" +
					$"FROM   {_db.InnDatabase.GetTableName(relTypeInfo)}{Environment.NewLine}" +
					$"WHERE  [BEHAVIOR] <> @behavior1 {Environment.NewLine}" +
					$"AND [BEHAVIOR] <> @behavior2 {Environment.NewLine}");
			}
			// With no relationship types there is nothing to query.
			if (relshipsInfo.Count == 0) return;

			string sql = $"SELECT A.id, {Environment.NewLine}" +
				$"A.related_id, {Environment.NewLine}" +
				$"A.relship_idx {Environment.NewLine}" +
				$"FROM   ({string.Join(" UNION ALL ", relshipsInfo)}) AS A ";
			// An id list is joined as a row set, while a single id is matched with a plain WHERE.
			if(mainCriteria.CriteriaType == ItemCriteriaType.Idlist)
			{
				sql += $"       INNER JOIN {mainCriteria.SqlClause} AS B{Environment.NewLine}" +
					   $"ON A.[SOURCE_ID] = B.[ID]";
			}
			else
			{
				sql += $" WHERE A.[SOURCE_ID] = {mainCriteria.SqlClause}";
			}
			// Relationships whose behavior is hard_fixed or hard_float are excluded and keep their
			// behavior.
			parameters.Add("@behavior1", InnovatorDataType.string_, "hard_fixed");
			parameters.Add("@behavior2", InnovatorDataType.string_, "hard_float");

			IInnovatorDataSet dataSet = _db.InnDatabase.ExecuteSelectCommand(sql, parameters);
			if (dataSet.Eof) return;

			//combine all rel types with the same id
			var relTypeToRelships = new Dictionary<RelationshipTypeInfo, List<RelationshipInstance>>();
			
			while (!dataSet.Eof)
			{
				// The tag maps each row back to its relationship type, so rows from the UNION ALL
				// can be grouped by type.
				int index = Conversions.ToInteger(dataSet["relship_idx"]);
				RelationshipTypeInfo relTypeInfo = typedRels[index];

				List<RelationshipInstance> relshipWithId;
				if (!relTypeToRelships.TryGetValue(relTypeInfo, out relshipWithId))
				{
					// The capacity is only a size hint.
					relshipWithId = new List<RelationshipInstance>(dataSet.RowsNumber - 1);
					relTypeToRelships[relTypeInfo] = relshipWithId;
				}
				relshipWithId.Add(new RelationshipInstance(dataSet));
				dataSet.MoveNext();
			}

			foreach (KeyValuePair<RelationshipTypeInfo, List<RelationshipInstance>> pair in relTypeToRelships)
			{
				RelationshipTypeInfo relTypeInfo = pair.Key;
				List<RelationshipInstance> relFullInfo = pair.Value;

				var relshipIds = new string[relFullInfo.Count];
				var relatedIds = new List<string>();
				for (int i = 0; i < relFullInfo.Count; i++)
				{
					RelationshipInstance relship = relFullInfo[i];
					relshipIds[i] = relship.Id;
					if (!string.IsNullOrEmpty(relship.RelatedId))
					{
						relatedIds.Add(relship.RelatedId);
					}
				}

				// The behavior is set on every fetched relationship, but floating receives only
				// the related ids that are present.
				UpdateBehavior(relTypeInfo, lifeCycleState, relshipIds);

				if (relatedIds.Count > 0)
				{
					FloatRelationships(pair.Key, lifeCycleState, relshipIds, relatedIds);
				}
			}
		}

		/// <summary>
		/// Floats related_id to the latest version only when the state asks for it and the related
		/// type is set and versionable.
		/// </summary>
		private void FloatRelationships(RelationshipTypeInfo relTypeInfo, LifeCycleStateInfo lifeCycleState, IList<string> relshipIds, IList<string> relatedIds)
		{
			if (!lifeCycleState.DoFloatToTheLatestVersion) return;

			string type = relTypeInfo.RelatedId;
			if (string.IsNullOrEmpty(type)) return;

			ItemTypeInfo itemType = _cacheItemType.GetItemType(CriteriaType.Id, type);
			if (!itemType.IsVersionable) return;

			ItemTypeInfo relTypeDef = _cacheItemType.GetItemType(CriteriaType.Name, relTypeInfo.Name);
			// The relationship type is looked up again by name to obtain its item type definition
			// for FloatItems.
			_versionItem.FloatItems(itemType, relTypeDef, new[] { "related_id" }, relatedIds, relshipIds);
		}

		/// <summary>
		/// Sets BEHAVIOR on the listed relationship rows to the state's item behavior, using SQL
		/// Server's FORCESEEK table hint.
		/// </summary>
		private void UpdateBehavior(RelationshipTypeInfo relTypeInfo, LifeCycleStateInfo lifeCycleState, IList<string> relshipIds)
		{
			var parameters = new InnovatorDBCommandParameterCollection();
			var criteria = new ItemCriteria(_errorLookup, "[ID]", relshipIds);
			string tableName = _db.InnDatabase.GetTableName(relTypeInfo);
			string update = "UPDATE " + tableName + Environment.NewLine
			   + @"SET    [BEHAVIOR] = @behavior " + Environment.NewLine
			   + @"FROM " + tableName + @" WITH (FORCESEEK)" + Environment.NewLine
			   + @"WHERE  " + criteria.SqlClause;
			parameters.Add(criteria);
			parameters.Add("@behavior", InnovatorDataType.list_, lifeCycleState.ItemBehavior);
			_db.InnDatabase.ExecuteSQL(update, parameters);
		}
	}
}
