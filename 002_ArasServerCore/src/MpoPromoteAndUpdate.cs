/*
 * Promotes one item that belongs to a mass promotion and records the outcome on that item's mass
 * promotion record. The mass promotion and its records are loaded once and cached in memory under
 * the mass promotion id with a one-minute sliding expiry. The record for the requested item is
 * then found by its pre-promotion item id. Under a lock on the cached document and an item lock on
 * the record, a Pending record is promoted to the target state in a separate transaction, marked
 * Complete or Failed with a message, and saved. The response returns that record's status.
 */
using System;					// for Argument Exception
using System.Collections.Generic; // for Dictionary
using System.Globalization;		// for InvariantCulture
using System.Linq;
using System.Xml;

using Microsoft.Extensions.Caching.Memory;

using Aras.IOM;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;

namespace Aras.Server.Core
{
    internal class MpoPromoteAndUpdate : IInternalMethod
	{
		#region private variables
		private readonly Innovator _innovator;
		private readonly IErrorLookup _errorLookup;
		private readonly ICacheLifecycle _cacheLifecycle;
		private readonly ICacheTeam _cacheTeam;
		private readonly ITransactionManager _transactionManager;
		private readonly IMemoryCache _memoryCache;
		private readonly ISecurityPermissions _secPermissions;
		#endregion

		public MpoPromoteAndUpdate(IErrorLookup errorLookup, ICacheLifecycle cacheLifecycle
			, ICacheTeam cacheTeam, IServerConnection serverConnection
			, ITransactionManager transactionManager, ISecurityPermissions secPermissions, IMemoryCache memoryCache)
		{
			_errorLookup = errorLookup;
			_cacheLifecycle = cacheLifecycle;
			_cacheTeam = cacheTeam;
			_innovator = new Innovator(serverConnection);
			_transactionManager = transactionManager;
			_secPermissions = secPermissions;
			_memoryCache = memoryCache;
		}

		#region Main
		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			var massPromotionItemSoapRequest = Soap.GetNotNullRequestItem(inDom, _errorLookup);
			var massPromotionId = massPromotionItemSoapRequest.GetItemProperty("id");
			var itemByPromotionId = massPromotionItemSoapRequest.GetItemProperty("item_id");
			var massPromotion = GetMassPromotion(massPromotionId);
			var massPromotionItemNode = massPromotion.MassPromotionItemNode;
			var massPromotionRecords = massPromotion.MassPromotionRecords;
			XmlElement massPromotionRecord;
			var itemTypeForPromotion = massPromotionItemNode.GetItemProperty("itemtype_name");
			// Records are keyed by before_promote_item_id, so item_id must be the id the item had
			// when the mass promotion was set up; a null or unknown id ends in an
			// ArgumentException.
			if (itemByPromotionId != null && massPromotionRecords.ContainsKey(itemByPromotionId))
			{
				massPromotionRecord = massPromotionRecords[itemByPromotionId];
			}
			else
			{
				throw new ArgumentException(_errorLookup.Lookup("mpo_MassPromotionRecordNotExists", itemTypeForPromotion, itemByPromotionId));
			}

			// The cached document is shared by requests for the same mass promotion, so access to it is serialized.
			lock (massPromotionRecord.OwnerDocument)
			{
			var massPromotionRecordItem = _innovator.newItem();
			// The Item wraps the cached node itself, so the setProperty calls below change the
			// cached record, and later requests within the cache lifetime see the new status.
			massPromotionRecordItem.dom = massPromotionRecord.OwnerDocument;
			massPromotionRecordItem.node = massPromotionRecord;
			AssertMassPromotionRecords(massPromotionRecordItem, itemTypeForPromotion, itemByPromotionId);
			try
			{
				// The lock scope is given the record and true. ItemIsAlreadyLockedException from
				// it becomes the "record is processing" error in the outer catch.
				using (var scope = new InternalMethods.MassPromote.MpoLockedItemScope(_secPermissions, massPromotionRecordItem, true))
				{
					// The status is checked after both locks are taken, so a request that waited
					// sees the status the previous one set; any status other than Pending, such as
					// Complete, Cancelled or Failed, is rejected.
					if (!String.Equals(massPromotionRecord.GetItemProperty("status_error"), "Pending", StringComparison.Ordinal))
					{
						throw new ArgumentException(
									string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("mpo_MassPromotionRecordWasProcessed"))
								);
					}

					try
					{
						var targetState = massPromotionItemNode.GetItemProperty("target_state");
						var comments = massPromotionItemNode.GetItemProperty("transition_comment");
						Promote(itemTypeForPromotion, itemByPromotionId, targetState, comments, massPromotionRecordItem);
						massPromotionRecordItem.setProperty("status_error", "Complete");
						massPromotionRecordItem.setProperty("is_promoted", "1");
					}
					catch (InnovatorServerException e)
					{
						// Server and item errors become a "Failed: ..." status rather than an
						// exception, so the record is still saved and the caller gets the failure
						// text. A locked target item gets a fixed message instead of the fault
						// string.
						var error = e is ItemIsLockedException ? "Item locked during operation" : GetErrorMessage(e);
						var msg = string.Format(
							CultureInfo.InvariantCulture,
							"Failed: {0}",
							error);
						massPromotionRecordItem.setProperty("status_error", msg);
					}
					catch (ItemErrorException itemError)
					{
						var msg = string.Format(CultureInfo.InvariantCulture, "Failed: {0}",
							itemError.Message);
						massPromotionRecordItem.setProperty("status_error", msg);
					}
					finally
					{
						// UpdateItem runs in finally, so the record is saved whether promotion
						// succeeded or failed. An exception not caught above still propagates
						// after the save, and SetResult is then skipped.
						scope.UpdateItem();
					}

					SetResult(outDom, massPromotionItemNode, massPromotionRecordItem);
				}
			}
			catch (ItemIsAlreadyLockedException)
			{
				throw new ArgumentException(string.Format(
					CultureInfo.InvariantCulture,
					_errorLookup.Lookup("mpo_MassPromotionRecordIsProcessing")));
			}
			}
		}
		#endregion

		#region Other methodes
		private void AssertMassPromotionRecords(Item massPromotionRecords, string itemTypeForPromotion, string itemIdForPromotion)
		{
			if (massPromotionRecords.getItemCount() == 0)
			{
				var msg = string.Format(
					CultureInfo.InvariantCulture,
					_errorLookup.Lookup("mpo_MassPromotionRecordNotExists"),
					itemTypeForPromotion,
					itemIdForPromotion);
				throw new ArgumentException(msg);
			}
		}

		private static string GetErrorMessage(InnovatorServerException e)
		{
			return Soap.GetFaultString(e.ToSoapFault());
		}

		private void Promote(string itemTypeName, string itemId, string targetState, string comments, Item massPromotionRecord)
		{
			// The target state is sent by name. Comments are attached only when the matching
			// transition asks for one, and got_comment marks on the record that this happened.
			var promoteItem = _innovator.newItem(itemTypeName, "promoteItem");
			promoteItem.setAttribute("id", itemId);
			promoteItem.setProperty("state", targetState);
			if (IsCommentRequired(itemTypeName, itemId, targetState))
			{
				promoteItem.setProperty("comments", comments);
				massPromotionRecord.setProperty("got_comment", "1");
			}

			Item resultItem = null;
			// The apply call runs inside the separate-transaction delegate, and its result is
			// captured into resultItem so that it can be asserted afterwards.
			_transactionManager.ExecuteInSeparateTransaction(database => { resultItem = promoteItem.apply(); });
			ItemContext.AssertItem(resultItem);

		}

		private MassPromotion GetMassPromotion(string massPromotionId)
		{
			// A cached MassPromotion is returned as it is, so its record nodes may already hold
			// statuses that earlier requests set in this process.
			var massPromotion = _memoryCache.Get(massPromotionId) as MassPromotion;
			if (massPromotion != null)
			{
				return massPromotion;
			}

			var massPromotionQuery = _innovator.newItem("mpo_MassPromotion", "get");
			massPromotionQuery.setID(massPromotionId);
			massPromotionQuery.setAttribute("select", "itemtype_name, target_state, transition_comment");
			var massPromotionRecordQuery = _innovator.newItem("mpo_MassPromotionRecord", "get");
			massPromotionRecordQuery.setAttribute("select", "status_error, before_promote_item_id");
			massPromotionQuery.addRelationship(massPromotionRecordQuery);
			var result = massPromotionQuery.apply();
			ItemContext.AssertItem(result);
			massPromotion = new MassPromotion(result);
			_memoryCache.Set(massPromotionId, massPromotion, CacheItemPolicy);
			return massPromotion;
		}

		/// <summary>
		/// The entry expires one minute after its last access, so a steady series of requests for
		/// one mass promotion reuses a single load.
		/// </summary>
		private static readonly MemoryCacheEntryOptions CacheItemPolicy = new MemoryCacheEntryOptions
		{
			SlidingExpiration = TimeSpan.FromMinutes(1)
		};
		/// <summary>
		/// Indexes the record nodes of a fetched mass promotion by before_promote_item_id;
		/// Dictionary.Add throws if two records share that id.
		/// </summary>
		private class MassPromotion
		{
			public XmlElement MassPromotionItemNode { get; }
			public Dictionary<string, XmlElement> MassPromotionRecords { get; }

			private MassPromotion()
			{
				MassPromotionRecords = new Dictionary<string, XmlElement>();
			}
			public MassPromotion(Item item) : this()
			{
				MassPromotionItemNode = item.node;
				var massPromotionRecords = item.getRelationships();
				for (var i = 0; i < massPromotionRecords.getItemCount(); i++)
				{
					var massPromotionRecord = massPromotionRecords.getItemByIndex(i);
					var beforePromoteItemId = massPromotionRecord.getProperty("before_promote_item_id");
					var element = massPromotionRecord.node;
					MassPromotionRecords.Add(beforePromoteItemId, element);
				}
			}
		}

		private static void SetResult(XmlDocument outDom, XmlElement massPromotionItem, Item massPromotionRecord)
		{
			var massPromotionNode = outDom.CreateElement("Item");
			massPromotionNode.SetAttribute("type", "mpo_MassPromotion");
			massPromotionNode.SetAttribute("id", massPromotionItem.GetItemProperty("id"));

			var massPromotionRecordNode = outDom.CreateElement("Item");
			massPromotionRecordNode.SetAttribute("type", "mpo_MassPromotionRecord");
			massPromotionRecordNode.SetItemProperty("before_promote_item_id", massPromotionRecord.getProperty("before_promote_item_id"));
			massPromotionRecordNode.SetItemProperty("status", massPromotionRecord.getProperty("status_error"));
			massPromotionRecordNode.AddRelationship(massPromotionNode);
			XmlHelper.LoadXml(outDom, (massPromotionNode.OuterXml).WrapInEnvelope());
		}

		private bool IsCommentRequired(string itemType, string itemId, string targetState)
		{
			var itemForPromotion = GetItemForPromotion(itemType, itemId);
			var promoteTransition = GetPromoteTransition(itemForPromotion, targetState);
			// True only when there is a usable transition from the item's current state to the
			// target state and that transition asks for a comment.
			return promoteTransition != null && promoteTransition.GetComment;
		}

		private LifeCycleTransitionInfo GetPromoteTransition(Item itemForPromotion, string targetState)
		{
			var promoteInfo = CreatePromoteInfo(itemForPromotion);
			// Picks the first transition whose target state name matches, ignoring case, and whose
			// AllowPromote check passes for the item's ownership data with the team cache and the
			// current permissions.
			return GetTransitions(promoteInfo.CurrentStateId).FirstOrDefault(transitionInfo => string.Equals(transitionInfo.ToState.Name, targetState, StringComparison.OrdinalIgnoreCase) && transitionInfo.AllowPromote(promoteInfo, _cacheTeam, _secPermissions));
		}

		private List<LifeCycleTransitionInfo> GetTransitions(string currentStateId)
		{
			// The current state's SourceId is the key for the cached transition lookup.
			var sourceId = _cacheLifecycle.GetLCSInfo(currentStateId).SourceId;
			var transitions = _cacheLifecycle.GetLcTransitions(sourceId);
			return transitions.ToList();
		}

		private static PromoteItemInfo CreatePromoteInfo(Item itemForPromotion)
		{
			// The values are passed in the order created_by_id, managed_by_id, owned_by_id,
			// team_id and current_state, the same fields that GetItemForPromotion selects.
			return new PromoteItemInfo(itemForPromotion.getProperty("created_by_id"), itemForPromotion.getProperty("managed_by_id"), itemForPromotion.getProperty("owned_by_id"), itemForPromotion.getProperty("team_id"), itemForPromotion.getProperty("current_state"));
		}

		private Item GetItemForPromotion(string itemType, string itemId)
		{
			var itemForPromotionQuery = _innovator.newItem(itemType, "get");
			itemForPromotionQuery.setID(itemId);
			itemForPromotionQuery.setAttribute("select", "created_by_id, managed_by_id, owned_by_id, team_id, current_state");
			var itemForPromotion = itemForPromotionQuery.apply();
			ItemContext.AssertItem(itemForPromotion);
			return itemForPromotion;
		}

		#endregion
	}
}
