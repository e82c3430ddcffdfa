/*
 * Builds an AML add request for an Applied Updates item from the request's number, name and
 * generation, passes it to the injected add-item service and returns the output document that
 * service was given.
 */
using System.Security;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AppliedUpdate.Create
{
	internal class Command : ICommand<Request, XmlDocument>
	{
		private readonly IAddItem _addItem;

		public Command(IAddItem addItem)
		{
			_addItem = addItem;
		}

		public XmlDocument Execute(Request request)
		{
			XmlDocument argDom = BaseXml.CreateNewXMLDocument();
			XmlDocument outDom = BaseXml.CreateNewXMLDocument();
			// Each value is XML-escaped before it is spliced in, so a name containing < or &
			// becomes entities and does not break LoadXml; date_applied is sent as the literal
			// text __now().
			string xmlAml =
				$"<Item type='Applied Updates'>" +
				$"<up_number>{SecurityElement.Escape(request.Number)}</up_number>" +
				$"<name>{SecurityElement.Escape(request.Name)}</name>" +
				$"<update_generation>{SecurityElement.Escape(request.Generation)}</update_generation>" +
				$"<date_applied>__now()</date_applied>" +
				$"</Item>";
			argDom.LoadXml(xmlAml);
			_addItem.AddItem(argDom, outDom);
			
			return outDom;
		}
	}
}
