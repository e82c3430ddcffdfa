/*
 * Creates a mass promotion with one Pending record for each item to promote. The request item is
 * placed into a fresh AML document and checked to be of type mpo_MassPromotion. It is then turned
 * into an add with the current user as promoter. It receives one mpo_MassPromotionRecord
 * relationship for each item returned by a get on its itemtype_name with id in its idlist. The
 * finished document is applied while the mpo_Manager identity is granted, and the server's reply
 * goes to the output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

using Aras.IOM;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Security;

namespace Aras.Server.Core
{
    internal class MpoSetupOperation : IInternalMethod
	{
		private readonly IApplyItem _applyItem;
		private readonly IErrorLookup _errorLookup;
		private readonly string _currentUserId;
		private readonly ISecurityPermissions _secPermissions;
		public MpoSetupOperation(IApplyItem applyItem, IErrorLookup errorLookup, IServerConnection serverConnection, ISecurityPermissions secPermissions)
		{
			_applyItem = applyItem;
			_errorLookup = errorLookup;
			// The user id is read once, when the object is constructed, and is used as
			// promoted_by_id.
			_currentUserId = serverConnection.getUserID();
			_secPermissions = secPermissions;
		}

		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			var amlQuery = BaseXml.CreateNewXMLDocument();
			BaseXml.ImportNode(Soap.GetNotNullRequestItem(inDom, _errorLookup), amlQuery, amlQuery);
			var massPromotionItemNode = Soap.GetNotNullRequestItem(amlQuery, _errorLookup);
			AssertItemType(massPromotionItemNode);
			massPromotionItemNode.SetAttribute("action", "add");
			massPromotionItemNode.SetAttribute("doGetItem", "0");
			massPromotionItemNode.SetItemProperty("promoted_by_id", _currentUserId);
			// ToArray runs the lazy query now, before any records are added, so a fault from it
			// stops setup before anything is saved.
			var itemsForPromotions = GetItemsForPromotion(massPromotionItemNode)
				.ToArray();
			AddMassPromotionRecords(amlQuery, massPromotionItemNode, itemsForPromotions);
			SaveMassPromotionItem(amlQuery, outDom);
		}

		private void AssertItemType(XmlElement massPromotionElement)
		{
			if (!string.Equals(massPromotionElement.GetAttribute("type"), "mpo_MassPromotion",
				StringComparison.Ordinal))
			{
				throw new ArgumentException(
					string.Format(CultureInfo.InvariantCulture,
						_errorLookup.Lookup("mpo_InvalidType"),
						"mpo_SetupOperation",
						"mpo_MassPromotion"));
			}
		}
		

		private static void AddMassPromotionRecords(XmlDocument amlQuery, XmlElement massPromotionNode, IEnumerable<XmlNode> itemsForPromotions)
		{
			foreach (var itemsForPromotion in itemsForPromotions)
			{
				var massPromotionRecordNode = amlQuery.CreateElement("Item");
				SetMassPromotionRecordNode(massPromotionRecordNode, itemsForPromotion);
				massPromotionRecordNode.AddRelationship(massPromotionNode);
			}
		}

		private static void SetMassPromotionRecordNode(XmlElement massPromotionRecordNode, XmlNode itemsForPromotion)
		{
			massPromotionRecordNode.SetAttribute("type", "mpo_MassPromotionRecord");
			massPromotionRecordNode.SetAttribute("action", "add");
			// Each record keeps the item's config_id, keyed_name, id and state as they were at
			// setup; before_promote_item_id is the key that promotion later uses to find this
			// record.
			massPromotionRecordNode.SetItemProperty("item_config_id", itemsForPromotion.GetItemProperty("config_id"));
			massPromotionRecordNode.SetItemProperty("item_keyed_name", itemsForPromotion.GetItemProperty("keyed_name"));
			massPromotionRecordNode.SetItemProperty("before_promote_item_id", itemsForPromotion.GetItemProperty("id"));
			massPromotionRecordNode.SetItemProperty("state_before", itemsForPromotion.GetItemProperty("state"));
			massPromotionRecordNode.SetItemProperty("status_error", "Pending");
		}

		private void SaveMassPromotionItem(XmlDocument amlQuery, XmlDocument outDom)
		{
			// Saving runs with the mpo_Manager identity granted for the duration of the using
			// block.
			var identity = Identity.GetByName("mpo_Manager");

			using (_secPermissions.GrantIdentity(identity))
			{
				_applyItem.ApplyItem(amlQuery, outDom);
			}
		}

		private IEnumerable<XmlNode> GetItemsForPromotion(XmlElement massPromotionElement)
		{
			var itemTypeForPromotion = massPromotionElement.GetItemProperty("itemtype_name");
			var itemsIdsForPromotion = massPromotionElement.GetItemProperty("idlist");
			return GetItemsForPromotion(itemTypeForPromotion, itemsIdsForPromotion);
		}

		private IEnumerable<XmlNode> GetItemsForPromotion(string itemTypeForPromotion, string itemsIdsForPromotion)
		{
			// A missing item type or id list yields no items, so the mass promotion is saved
			// without records.
			if (string.IsNullOrWhiteSpace(itemTypeForPromotion) || string.IsNullOrWhiteSpace(itemsIdsForPromotion))
			{
				yield break;
			}
			var amlQuery = BaseXml.CreateNewXMLDocument();
			var itemQuery = BaseXml.AppendNewNode(amlQuery, "Item");
			itemQuery.SetAttribute("type", itemTypeForPromotion);
			itemQuery.SetAttribute("action", "get");
			itemQuery.SetAttribute("select", "id, keyed_name, config_id, state");
			// idlist goes into the id property with condition 'in', so the server matches all
			// listed ids in one query; select limits the result to the four fields that the
			// records copy.
			itemQuery.SetItemProperty("id", itemsIdsForPromotion);
			itemQuery.SetItemPropertyAttribute("id", "condition", "in");
			var amlResult = BaseXml.CreateNewXMLDocument();
			_applyItem.ApplyItem(amlQuery, amlResult);
			AssertResult(amlResult);
			var resultNode = Soap.GetResultNodeFromResponse(amlResult);
			// Every child of the result node is treated as a found item.
			for (var i = 0; i < resultNode.ChildNodes.Count; i++)
			{
				var itemNode = resultNode.ChildNodes.Item(i);
				yield return itemNode;
			}
		}

		private static void AssertResult(XmlDocument amlResult)
		{
			// A fault in the reply becomes an InnovatorServerException with a readable message,
			// which ends setup.
			if (Soap.HasAnyFault(amlResult))
			{
				throw new InnovatorServerException(Soap.GetHumanReadableFaultMessage(amlResult));
			}
		}
	}
}
