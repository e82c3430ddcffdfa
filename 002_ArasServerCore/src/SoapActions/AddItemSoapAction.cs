/*
 * Runs the AddItem SOAP action by passing both documents straight to IAddItem.AddItem; the handler
 * adds no checks or transformation of its own.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction(actionName: Name)]
    internal sealed class AddItemSoapAction : ISoapActionHandler
    {
        /// <summary>
        /// Also the container key the handler is resolved by.
        /// </summary>
        private const string Name = "AddItem";
        private readonly IAddItem _addItem;

        public AddItemSoapAction(IAddItem addItem)
        {
            _addItem = addItem;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _addItem.AddItem(inDom, outDom);
        }
    }
}
