/*
 * Looks up Applied Updates items by update number: builds a query with the escaped number, runs it
 * through the injected get-item service and returns the output document.
 */
using System.Security;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AppliedUpdate.Get
{
	internal class Query : IQuery<Request, XmlDocument>
	{
		private readonly IGetItem _getItem;

		public Query(IGetItem getItem)
		{
			_getItem = getItem;
		}

		public XmlDocument Ask(Request request)
		{
			XmlDocument inDom = BaseXml.CreateNewXMLDocument();
			XmlDocument outDom = BaseXml.CreateNewXMLDocument();
			// Only up_number is set, so it is the sole criterion.
			inDom.LoadXml("<Item type='Applied Updates'><up_number>" + SecurityElement.Escape(request.Number) + "</up_number></Item>");
			_getItem.GetItem(inDom, outDom);
			return outDom;
		}
	}
}
