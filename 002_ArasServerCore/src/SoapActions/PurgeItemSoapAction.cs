/*
 * Runs the PurgeItem SOAP action by calling IDelete.PurgeItem with both documents and a new
 * DeleteItemInstructions object.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction(actionName: Name)]
    internal sealed class PurgeItemSoapAction : ISoapActionHandler
    {
        private const string Name = "PurgeItem";
        private readonly IDelete _deleteItem;

        public PurgeItemSoapAction(IDelete deleteItem)
        {
            _deleteItem = deleteItem;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            // A fresh default-constructed instructions object is built per call, so no settings
            // carry over between requests.
            _deleteItem.PurgeItem(inDom, outDom, new DeleteItemInstructions());
        }
    }
}
