/*
 * Answers whether SSVC is enabled for the request item, writing "true" or "false" as the SOAP
 * result. The check uses the item's config_id property when it is given. Otherwise it fetches
 * config_id by the item's type and id attribute, with server events off, and throws if no id is
 * present. The license is consumed before anything else.
 */
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.SSVC;
using System;
using System.Globalization;
using System.Security;
using System.Xml;

namespace Aras.Server.Core
{
	internal class IsSSVCEnabledForItem : IInternalMethod
	{
		readonly IErrorLookup _errorLookup;
		readonly IGetItem _getItem;
		readonly ISSVCManager _ssvcManager;

		public IsSSVCEnabledForItem(IErrorLookup errorLookup, IGetItem getItem, ISSVCManager ssvcManager)
		{
			_errorLookup = errorLookup;
			_getItem = getItem;
			_ssvcManager = ssvcManager;
		}

		void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			_ssvcManager.EnsureConsumeLicense();
			var item = Soap.GetNotNullRequestItem(inDom, _errorLookup);
			var type = item.GetAttribute("type");
			var typeId = item.GetAttribute("typeId");
			var id = item.GetItemProperty("config_id");
			if (string.IsNullOrEmpty(id))
			{
				var itemId = item.GetAttribute("id");
				if (string.IsNullOrEmpty(itemId))
				{
					throw new InnovatorServerException(_errorLookup.Lookup("SSVC_IdNotSpecifiedInItem"));
				}
				id = GetItemConfigId(type, itemId);
			}

			// The type name and the typeId attribute are both passed unchanged, and either may be
			// empty.
			var isSSVCEnabled = _ssvcManager.IsSSVCEnabled(type, typeId, id, null);
			Soap.SetResult(outDom, isSSVCEnabled.ToString().ToLower(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// A fault with a non-zero code throws with the server's fault text. A fault with code zero
		/// returns null, and that null is then passed to IsSSVCEnabled as the id.
		/// </summary>
		private string GetItemConfigId(string type, string id)
		{
			var itemResult = BaseXml.CreateNewXMLDocument();
			var request = BaseXml.CreateNewXMLDocument();
			XmlHelper.LoadXml(request,
				string.Format(CultureInfo.InvariantCulture,
					"<Item type='{0}' action='get' id='{1}'" +
					" select='config_id' serverEvents='0' />",
					SecurityElement.Escape(type), SecurityElement.Escape(id)));
			_getItem.GetItem(request, itemResult);
			if (Soap.HasAnyFault(itemResult))
			{
				if (Soap.HasNonZeroFault(itemResult))
				{
					throw new InnovatorServerException(string.Format(CultureInfo.InvariantCulture,
						_errorLookup.Lookup("SSVC_FailedCheckIfSSVCEnabled"), Soap.GetFaultString(itemResult)));
				}

				return null;
			}

			return Soap.GetNotNullResponseItem(itemResult, _errorLookup).GetItemProperty("config_id");
		}
	}
}
