/*
 * Cancels the pending records of a mass promotion and reports the status of its records. The
 * request gives the mpo_MassPromotion id, and one query fetches the promotion together with its
 * records. Each record still marked Pending is locked, set to Cancelled and saved. Records already
 * locked elsewhere are skipped silently. The response lists each record with the status_error
 * value taken from the fetched items.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Aras.IOM;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Security;

namespace Aras.Server.Core
{
	internal class MpoCancelOperation : IInternalMethod
	{
		private readonly IErrorLookup _errorLookup;
		private readonly Innovator _innovator;
		private readonly ISecurityPermissions _secPermissions;

		public MpoCancelOperation(IErrorLookup errorLookup, IServerConnection serverConnection, ISecurityPermissions secPermissions)
		{
			_errorLookup = errorLookup;
			_innovator = new Innovator(serverConnection);
			_secPermissions = secPermissions;
		}

		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			var massPromotionId = Soap.GetNotNullRequestItem(inDom, _errorLookup).GetItemProperty("id");
			var massPromotion = GetMassPromotion(massPromotionId);
			foreach (var massPromotionRecord in GetMassPromotionRecords(massPromotion))
			{
				if (string.Equals(massPromotionRecord.getProperty("status_error"), "Pending", StringComparison.Ordinal))
				{
					try
					{
						// The status is changed and saved only inside the lock scope. A record
						// that is already locked raises ItemIsAlreadyLockedException, which is
						// swallowed so that the remaining records are still cancelled.
						using (var scope = new InternalMethods.MassPromote.MpoLockedItemScope(_secPermissions, massPromotionRecord, false))
						{
							massPromotionRecord.setProperty("status_error", "Cancelled");
							scope.UpdateItem();
						}
					}
					catch (ItemIsAlreadyLockedException) { }
				}
			}

			SetResult(outDom, massPromotion);
		}

		private static void SetResult(XmlDocument outDom, Item massPromotion)
		{
			var massPromotionNode = outDom.CreateElement("Item");
			massPromotionNode.SetAttribute("type", "mpo_MassPromotion");
			massPromotionNode.SetAttribute("id", massPromotion.getID());

			foreach (var massPromotionRecord in GetMassPromotionRecords(massPromotion))
			{
				var massPromotionRecordNode = outDom.CreateElement("Item");
				massPromotionRecordNode.SetAttribute("type", "mpo_MassPromotionRecord");
				massPromotionRecordNode.SetItemProperty("before_promote_item_id", massPromotionRecord.getProperty("before_promote_item_id"));
				massPromotionRecordNode.SetItemProperty("status", massPromotionRecord.getProperty("status_error"));
				// Each record node goes under the mass promotion node, so writing out only
				// massPromotionNode carries all the records.
				massPromotionRecordNode.AddRelationship(massPromotionNode);
			}

			XmlHelper.LoadXml(outDom, (massPromotionNode.OuterXml).WrapInEnvelope());
		}

		private static IEnumerable<Item> GetMassPromotionRecords(Item massPromotion)
		{
			var massPromotionRecords = massPromotion.getRelationships("mpo_MassPromotionRecord");
			// Records are yielded lazily, one per relationship index, so Main and SetResult each
			// walk them afresh from the same fetched item.
			for (int i = 0; i < massPromotionRecords.getItemCount(); i++)
			{
				yield return massPromotionRecords.getItemByIndex(i);
			}

		}

		private Item GetMassPromotion(string massPromotionId)
		{
			var massPromotion = _innovator.newItem("mpo_MassPromotion", "get");
			massPromotion.setID(massPromotionId);
			// Only id and status_error are selected for the promotion; the record query has no
			// select list, so its default fields are returned.
			massPromotion.setAttribute("select", "id, status_error");
			var massPromotionRecords = _innovator.newItem("mpo_MassPromotionRecord", "get");
			massPromotion.addRelationship(massPromotionRecords);
			var result = massPromotion.apply();
			ItemContext.AssertItem(result);
			return result;
		}
	}
}
