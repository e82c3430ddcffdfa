/*
 * Collects the items named in a request's relationships, fetches them in one AML batch, and passes
 * the fetched items to the SSVC manager for aggregation. The optional file and item selection
 * depths are read from the request. If the batch fetch returns a fault, that fault document
 * becomes the response and no license is consumed.
 */
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.SSVC;
using Aras.VisualBasic.CompilerServices;
using System.Globalization;
using System.Security;
using System.Xml;

namespace Aras.Server.Core
{
	internal class GetItemsForAggregation : IInternalMethod
	{
		private readonly IApplyAml _applyAml;
		private readonly ISSVCManager _ssvcManager;

		public GetItemsForAggregation(
			IApplyAml applyAml,
			ISSVCManager ssvcManager)
		{
			_applyAml = applyAml;
			_ssvcManager = ssvcManager;
		}

		void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			var allItems = GetAllItemsByIds(inDom);
			if (Soap.HasAnyFault(allItems))
			{
				outDom.RemoveAll();
				BaseXml.ImportNode(allItems.DocumentElement, outDom, outDom);
				return;
			}

			var fileSelectionDepthValue = XmlItem.GetItemProperty(inDom, "file_selection_depth");
			var itemSelectionDepthValue = XmlItem.GetItemProperty(inDom, "item_selection_depth");
			// A depth left out or empty stays null rather than zero, so the manager can tell "not
			// given" apart from an explicit 0.
			int? fileSelectionDepth = null;
			int? itemSelectionDepth = null;
			if (!string.IsNullOrEmpty(fileSelectionDepthValue))
			{
				fileSelectionDepth = Conversions.ToInteger(fileSelectionDepthValue);
			}
			if (!string.IsNullOrEmpty(itemSelectionDepthValue))
			{
				itemSelectionDepth = Conversions.ToInteger(itemSelectionDepthValue);
			}

			_ssvcManager.EnsureConsumeLicense();
			// The XPath accepts Envelope and Body either in the SOAP envelope namespace or in no
			// namespace, and takes every Item under the Body's Result.
			var result = _ssvcManager.GetItemsForAggregation(allItems.SelectNodes("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item"),
				fileSelectionDepth,
				itemSelectionDepth);

			outDom.RemoveAll();
			BaseXml.ImportNode(result.DocumentElement, outDom, outDom);
		}

		/// <summary>
		/// Relationship items are looked for first at the top level; only if none are there does
		/// the search run at any depth. Each item's id comes from its id attribute, or else from
		/// its id property, and goes into an "in" condition. The type and id are XML-escaped before
		/// being placed into the AML text.
		/// </summary>
		private XmlDocument GetAllItemsByIds(XmlDocument inDom)
		{
			XmlDocument doc = BaseXml.CreateNewXMLDocument();
			XmlDocument doc1 = BaseXml.CreateNewXMLDocument();
			string text = string.Empty;
			XmlNodeList xmlNodeList = inDom.SelectNodes("Item/Relationships/Item");
			if (xmlNodeList.Count == 0)
			{
				xmlNodeList = inDom.SelectNodes("//Item/Relationships/Item");
			}

			foreach (XmlElement node in xmlNodeList)
			{
				string id = node.GetAttribute("id");
				if (string.IsNullOrEmpty(id))
				{
					id = XmlItem.GetItemProperty(node, "id");
				}
				text += string.Format(CultureInfo.InvariantCulture, "<Item action='get' type='{0}'" +
				                                                    " select='config_id,generation,id,type,classification,keyed_name'>" +
				                                                    "<id condition='in'>{1}</id></Item>", SecurityElement.Escape(node.GetAttribute("type")), SecurityElement.Escape(id));
			}
			// All per-item gets share one AML root, so a single Apply call returns every result in
			// one document.
			XmlHelper.LoadXml(doc, "<AML>" + text + "</AML>");
			_applyAml.Apply(doc, doc1);
			return doc1;
		}
	}
}
