/*
 * Runs the MergeItem SOAP action by passing both documents to IMergeItemModule.MergeItem, outDom
 * by reference.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction(actionName: Name)]
    internal sealed class MergeItemSoapAction : ISoapActionHandler
    {
        private const string Name = "MergeItem";
        private readonly IMergeItemModule _mergeItem;

        public MergeItemSoapAction(IMergeItemModule mergeItem)
        {
            _mergeItem = mergeItem;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            // The ref reaches only this parameter: if MergeItem assigns a new document, the caller
            // still holds its original outDom.
            _mergeItem.MergeItem(inDom, ref outDom);
        }
    }
}
