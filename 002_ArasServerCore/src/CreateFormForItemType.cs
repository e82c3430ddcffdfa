/*
 * Gives a newly added item type a default Form. Main requires the item name. For a relationship
 * type it checks for any non-system property or an empty related id in the add event; if neither
 * is found, it answers "Ok." and stops. Otherwise it looks for a View that links the item type to
 * a Form of the same name. When that lookup finds none, it has FormFromItemType build one with
 * view type default.
 */
using System.Security;
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using IGetItem = Aras.Server.Core.Abstractions.Internal.IGetItem;
using Aras.Server.Core.SoapActions;
using IErrorLookup = Aras.Server.Core.Abstractions.Internal.IErrorLookup;

namespace Aras.Server.Core
{
	internal class CreateFormForItemType : IInternalMethod
	{
		private readonly IInnovatorContext _context;
		private readonly IErrorLookup _errorLookup;
		private readonly IForm _form;
		private readonly IGetItem _getItem;
		private readonly ISoapActionNameTransformer _soapActionNameTransformer;

		public CreateFormForItemType(
			IInnovatorContext context,
			IErrorLookup errorLookup,
			IForm form,
			IGetItem getItem,
			ISoapActionNameTransformer soapActionNameTransformer
			)
		{
			_context = context;
			_errorLookup = errorLookup;
			_form = form;
			_getItem = getItem;
			_soapActionNameTransformer = soapActionNameTransformer;
		}

		private void IInternalMethod_Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			XmlElement itemNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
			// The event data must be OnAfterAddEventArgs; its RelatedId is read only on the
			// relationship path.
			var onAfterAddEventArgs = (OnAfterAddEventArgs)eventData;
			string innovatorItemTypeName = BaseXml.GetNodeElement(itemNode, "name");
			if (string.IsNullOrEmpty(innovatorItemTypeName))
			{
				string message = _errorLookup.Lookup("Main_ItemTypeNameRequired");
				Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, message);
				return;
			}

			XmlDocument ownerDocument = BaseXml.CreateNewXMLDocument();
			string itemTypeId = itemNode.GetAttribute("id");
			// The id and name are escaped because they are spliced straight into the XML of the
			// follow-up requests.
			string itemTypeIdXml = SecurityElement.Escape(itemTypeId);
			string itemTypeNameXml = SecurityElement.Escape(innovatorItemTypeName);
			if (BaseXml.GetNodeElement(itemNode, "is_relationship").Equals("1", System.StringComparison.Ordinal))
			{
				ownerDocument.LoadXml("<Item type='Property' action='get' select='name'><source_id>" + itemTypeIdXml + "</source_id></Item>");
				_getItem.GetItem(ownerDocument, outDom);
				// A non-zero fault from the get is passed on as is; a fault still present after
				// that check is taken to mean no Property was found.
				if (Soap.HasNonZeroFault(outDom))
				{
					return;
				}

				if (Soap.HasAnyFault(outDom))
				{
					Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, "No items of type Property were found");
					return;
				}

				XmlNodeList xmlNodeList = outDom.SelectNodes("//Item[@type='Property']/name");
				bool isSimplePoperty = false;
				foreach (XmlNode node in xmlNodeList)
				{
					// A single name outside the system-property pattern is enough to treat the
					// type as having its own properties.
					if (!Constants.SystemProperties.IsMatch(node.InnerText))
					{
						isSimplePoperty = true;
						break;
					}
				}

				if (!isSimplePoperty && string.IsNullOrEmpty(onAfterAddEventArgs.RelatedId))
				{
					isSimplePoperty = true;
				}
                if (!isSimplePoperty)
                {
                    Soap.MakeResponseMessage(outDom, "Ok.", _context.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
                    return;
                }
            }

			ownerDocument.LoadXml("<Item type='View' action='get' select='id'><source_id>" + itemTypeIdXml + "</source_id><related_id><Item type='Form'><name>" +
								 itemTypeNameXml + "</name></Item></related_id></Item>");
			_getItem.GetItem(ownerDocument, outDom);
			if (Soap.HasNonZeroFault(outDom))
			{
				return;
			}

			// The fault split works as above. A non-zero fault aborts. Any remaining fault means
			// no matching View exists, so the form is created. A found View ends the method with
			// nothing more done.
			if (Soap.HasAnyFault(outDom))
			{
				ownerDocument.LoadXml("<FormFromItemType><FormName>" + itemTypeNameXml + "</FormName><ItemTypeName>" +
						itemTypeNameXml + "</ItemTypeName><ViewType>default</ViewType></FormFromItemType>");
				_form.FormFromItemType(ownerDocument, outDom);
			}
		}

		void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			IInternalMethod_Main(inDom, outDom, eventData);
		}
	}
}
