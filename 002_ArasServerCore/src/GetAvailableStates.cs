/*
 * Annotates each relationship item in a SOAP request with the lifecycle states it can move to
 * next, and returns the whole request item as the response. For each Relationships/Item child it
 * runs a getItemNextStates query on that item's type and id. It then appends a Relationships
 * element that lists each returned to_state by type, id and name. Items whose query throws or
 * returns an error are left unchanged.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.IOM;
using Aras.Net;

namespace Aras.Server.Core
{
    internal class GetAvailableStates : IInternalMethod
    {
        private readonly IErrorLookup _errorLookup;
        private readonly IServerConnection _serverConnection;
        
        public GetAvailableStates(IErrorLookup errorLookup, IServerConnection serverConnection)
        {
            _errorLookup = errorLookup;
            _serverConnection = serverConnection;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var xml = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            var innovator = new Innovator(_serverConnection);
            // Items are changed in place inside the request document, so the output is that same
            // element with the additions.
            foreach (XmlElement item in xml.SelectNodes("Relationships/Item"))
            {
                FetchAvailableStates(item, innovator);
            }
            
            XmlHelper.LoadXml(outDom, xml.OuterXml.WrapInEnvelope());
        }

        private static void FetchAvailableStates(XmlElement item, Innovator innovator)
        {
            var query = innovator.newItem();
            query.setType(item.GetAttribute("type"));
            query.setID(item.GetAttribute("id"));
            query.setAction("getItemNextStates");
            Item response;
			try 
			{
				response = query.apply();
			}
			catch(Exception)
			{
				return;
			}
			
            if (!response.isError())
            {
                SetAvailableStates(item, response: response);
            }
        }

        private static void SetAvailableStates(XmlElement item, Item response)
        {
            var relationships = item.OwnerDocument.CreateElement("Relationships");
            item.AppendChild(relationships);
            for (var i = 0; i < response.getItemCount(); i++)
            {
                var toState = response.getItemByIndex(i).getPropertyItem("to_state");
                if (toState != null)
                {
                    var toStateItem = item.OwnerDocument.CreateElement("Item");
                    toStateItem.SetAttribute("type", toState.getType());
                    toStateItem.SetAttribute("id", toState.getID());
                    toStateItem.SetAttribute("name", toState.getProperty("name"));
                    relationships.AppendChild(toStateItem);
                }

            }

            // An empty Relationships element is removed, so an item with no reachable states
            // appears unchanged in the response.
            if (relationships.ChildNodes.Count == 0)
            {
                item.RemoveChild(relationships);
            }
        }
    }
}
