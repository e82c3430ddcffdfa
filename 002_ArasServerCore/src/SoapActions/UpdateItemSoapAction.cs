/*
 * Runs the UpdateItem SOAP action by forwarding both documents to IUpdateItem.UpdateItem, the same
 * interface type as ICallContextInternal.UpdateItem.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction(Name)]
    internal sealed class UpdateItemSoapAction : ISoapActionHandler
    {
        private const string Name = "UpdateItem";
        /// <summary>
        /// One instance per lifetime scope, like every attributed handler.
        /// </summary>
        private readonly IUpdateItem _updateItem;

        public UpdateItemSoapAction(IUpdateItem updateItem)
        {
            _updateItem = updateItem;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _updateItem.UpdateItem(inDom, outDom);
        }
    }
}
