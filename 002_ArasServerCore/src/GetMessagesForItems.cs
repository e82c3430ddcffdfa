/*
 * Returns the messages for a set of items through the SSVC manager. The set is given by the
 * request item's relationship items, with an optional filter item, an all_generations flag, and an
 * orderBy attribute on the document root. A missing orderBy means "created_on_tick desc", and the
 * license is consumed just before the manager call.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.SSVC;
using Aras.VisualBasic.CompilerServices;
using System;
using System.Xml;

namespace Aras.Server.Core
{
	internal class GetMessagesForItems : IInternalMethod
	{
		readonly IErrorLookup _errorLookup;
		readonly ISSVCManager _ssvcManager;
		public GetMessagesForItems(IErrorLookup errorLookup,
			ISSVCManager ssvcManager)
		{
			_errorLookup = errorLookup;
			_ssvcManager = ssvcManager;
		}

		void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			var ifRequest = GetRequestItem(inDom);

			var idOfItems = GetItemsToProcess(ifRequest);
			var filter = GetFilterValue(ifRequest);
			var allGenerations = GetAllGenerationsValue(ifRequest);
			var orderString = inDom.DocumentElement.Attributes["orderBy"] != null
				? inDom.DocumentElement.Attributes["orderBy"].Value
				: "created_on_tick desc";

			_ssvcManager.EnsureConsumeLicense();
			var itemMessages = _ssvcManager.GetMessagesForItems(idOfItems, filter, orderString, allGenerations);
			outDom.RemoveAll();
			BaseXml.ImportNode(itemMessages.DocumentElement, outDom, outDom);
		}

		private XmlElement GetRequestItem(XmlDocument document)
		{
			// The XPaths below are absolute, starting at /Item, so when the root is not Item (for
			// example a SOAP envelope) the request item is copied into a new document where it
			// becomes the root.
			if (!string.Equals(document.DocumentElement.Name, "Item", StringComparison.Ordinal))
			{
				var doc = BaseXml.CreateNewXMLDocument();
				BaseXml.ImportNode(Soap.GetNotNullRequestItem(document, _errorLookup), doc, doc);
				return Soap.GetNotNullRequestItem(doc, _errorLookup);
			}

			return Soap.GetNotNullRequestItem(document, _errorLookup);
		}

		private static XmlNodeList GetItemsToProcess(XmlElement item)
		{
			return item.SelectNodes("/Item/Relationships/Item");
		}
		private static XmlElement GetFilterValue(XmlElement item)
		{
			return (XmlElement)item.SelectSingleNode("/Item/filter/Item");
		}
		/// <summary>
		/// all_generations defaults to false when absent or empty; otherwise it is converted with
		/// the VisualBasic boolean conversion, which throws on text it cannot read.
		/// </summary>
		private static bool GetAllGenerationsValue(XmlElement item)
		{
			var allGenerations = false;
			var ifValue = item.GetItemProperty("all_generations");
			if (!string.IsNullOrEmpty(ifValue))
			{
				allGenerations = Conversions.ToBoolean(ifValue);
			}
			return allGenerations;
		}
	}
}
