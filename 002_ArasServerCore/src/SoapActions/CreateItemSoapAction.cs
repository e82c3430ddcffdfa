/*
 * Runs the CreateItem SOAP action by forwarding the request and response documents unchanged to
 * ICreateItemModule.CreateItem.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction(actionName: Name)]
    internal sealed class CreateItemSoapAction : ISoapActionHandler
    {
        private const string Name = "CreateItem";
        private readonly ICreateItemModule _createItem;

        public CreateItemSoapAction(ICreateItemModule createItem)
        {
            _createItem = createItem;
        }

        /// <summary>
        /// outDom is the caller's document, so whatever CreateItem writes there is the action's
        /// reply.
        /// </summary>
        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _createItem.CreateItem(inDom, outDom);
        }
    }
}
