/*
 * Runs the DeleteItem SOAP action by forwarding both documents to IDelete.DeleteItem.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction(actionName: Name)]
    internal sealed class DeleteItemSoapAction : ISoapActionHandler
    {
        private const string Name = "DeleteItem";
        private readonly IDelete _deleteItem;

        public DeleteItemSoapAction(IDelete deleteItem)
        {
            _deleteItem = deleteItem;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            // PurgeItemSoapAction shares IDelete but calls PurgeItem with delete instructions;
            // this path passes none.
            _deleteItem.DeleteItem(inDom, outDom);
        }
    }
}
