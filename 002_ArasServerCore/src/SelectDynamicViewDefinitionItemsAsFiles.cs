/*
 * Returns the files that the dynamic-assembly business logic parses from the request item. It
 * builds an Innovator over the server connection and passes it, with the request item and a data
 * layer, to SelectDynamicAssemblyFilesBusinessLogic. Each resulting item is appended to the
 * response's Result element.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DynamicProductNavigation;

namespace Aras.Server.Core
{
	internal class SelectDynamicViewDefinitionItemsAsFiles : IInternalMethod
	{
		private readonly IServerConnection _serverConnection;
		private readonly IErrorLookup _errorLookup;

		public SelectDynamicViewDefinitionItemsAsFiles(IServerConnection serverConnection, IErrorLookup errorLookup)
		{
			_serverConnection = serverConnection;
			_errorLookup = errorLookup;
		}

		void IInternalMethod.Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			var innovator = new Innovator(_serverConnection);
			XmlElement itemNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
			IDynamicProductNavigationDataLayer dataLayer = new DynamicProductNavigationDataLayer(innovator);
			var businessLogic = new SelectDynamicAssemblyFilesBusinessLogic(innovator, itemNode, dataLayer);
			IEnumerable<Item> filesItems = businessLogic.ParseDynamicAssemblyFiles();
			if (filesItems != null)
			{
				foreach (Item itm in filesItems)
				{
					// Importing is needed because each item belongs to another XmlDocument. The
					// path accepts Envelope and Body in the SOAP namespace or in none. A null
					// result leaves Result unchanged.
					outDom.DocumentElement.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]" +
						"/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]" +
						"/Result").AppendChild(outDom.ImportNode(itm.dom.DocumentElement, true));
				}
			}
		}
	}
}
