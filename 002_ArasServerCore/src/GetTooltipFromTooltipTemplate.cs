/*
 * Builds a tooltip text from a template stored in a property of a container item and returns it as
 * the SOAP Result text. The template is filled in by the SSVC manager only when required_items is
 * given. That parameter is a comma list of type:id pairs, and the item type name comes from the
 * request or is looked up from item_type_id. Without required_items, the raw template or an empty
 * string is returned.
 */
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.SSVC;
using System;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Xml;

namespace Aras.Server.Core
{
	internal class GetTooltipFromTooltipTemplate : IInternalMethod
	{
		private readonly IApplyItem _applyItem;
		private readonly IErrorLookup _errorLookup;
		private readonly ISSVCManager _ssvcManager;

		public GetTooltipFromTooltipTemplate(IApplyItem applyItem, IErrorLookup errorLookup, ISSVCManager ssvcManager)
		{
			_applyItem = applyItem;
			_errorLookup = errorLookup;
			_ssvcManager = ssvcManager;
		}

		void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			_ssvcManager.EnsureConsumeLicense();
			var requestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);

			var tooltipContainerId = requestItem.GetItemProperty("tooltip_container_id");
			var tooltipContainerName = requestItem.GetItemProperty("tooltip_container_name");
			var tooltipPropertyName = requestItem.GetItemProperty("tooltip_property_name");
			var tooltipTemplate = GetItemPropertyHelper(tooltipContainerName, tooltipContainerId, tooltipPropertyName);

			var requiredItems = requestItem.GetItemProperty("required_items");
			if (!string.IsNullOrEmpty(requiredItems))
			{
				var itemTypeName = requestItem.GetItemProperty("item_type_name");
				if (string.IsNullOrEmpty(itemTypeName))
				{
					var itemTypeId = requestItem.GetItemProperty("item_type_id");
					if (!string.IsNullOrEmpty(itemTypeId))
					{
						itemTypeName = GetItemPropertyHelper("ItemType", itemTypeId, "name");
					}
				}

				// For example, "File:F1,Part:P2" becomes {File: F1, Part: P2}. A pair without a
				// colon throws an index error, and a repeated type throws on the duplicate
				// dictionary key.
				var items = requiredItems.Split(',')
					.Select(item => item.Split(':'))
					.ToDictionary(splitItem => splitItem[0], splitItem => splitItem[1]);
				// With no stored template but a non-empty File id, the tooltip falls back to the
				// file's name.
				if (string.IsNullOrEmpty(tooltipTemplate) && items.ContainsKey("File") && !string.IsNullOrEmpty(items["File"]))
				{
					tooltipTemplate = "${File:filename}";
				}

				if (!string.IsNullOrEmpty(tooltipTemplate))
				{
					tooltipTemplate = _ssvcManager.GetTooltipFromTooltipTemplate(tooltipTemplate, items, itemTypeName);
				}
			}

			outDom.RemoveAll();
			Soap.MakeBordersImplementation(outDom);

			// InnerText stores the tooltip as escaped text, so markup in it does not become XML
			// nodes.
			if (outDom.DocumentElement != null)
			{
				outDom.DocumentElement
					.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result")
					.InnerText = tooltipTemplate;
			}
		}

		/// <summary>
		/// Reads one property of one item and returns an empty string if any argument is empty, if
		/// the response has a fault, or if the item type does not exist. Any other exception from
		/// ApplyItem is passed on to the caller.
		/// </summary>
		private string GetItemPropertyHelper(string type, string id, string select)
		{
			if (!string.IsNullOrEmpty(type) && !string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(select))
			{
				var commandString = string.Format(CultureInfo.InvariantCulture,
					"<Item type='{0}' action='get' id='{1}' select='{2}' />",
					SecurityElement.Escape(type), SecurityElement.Escape(id), SecurityElement.Escape(select));

				var nativeRequest = BaseXml.CreateNewXMLDocument();
				var browserRequest = BaseXml.CreateNewXMLDocument();
				XmlHelper.LoadXml(nativeRequest, commandString);
				try
				{
					_applyItem.ApplyItem(nativeRequest, browserRequest);

					if (!Soap.HasAnyFault(browserRequest))
					{
						return Soap.GetNotNullRequestItem(browserRequest, _errorLookup).GetItemProperty(select);
					}
				}
				catch (ItemTypeNotFoundException)
				{
					return string.Empty;
				}
			}

			return string.Empty;
		}
	}
}
