/*
 * Runs the SkipItem SOAP action by forwarding both documents to ISkipItemModule.SkipItem.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction(Name)]
    internal sealed class SkipItemSoapAction : ISoapActionHandler
    {
        /// <summary>
        /// Used as the attribute argument, so it is also the key of the named registration.
        /// </summary>
        private const string Name = "SkipItem";
        private readonly ISkipItemModule _skipItem;

        public SkipItemSoapAction(ISkipItemModule skipItem)
        {
            _skipItem = skipItem;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            _skipItem.SkipItem(inDom, outDom);
        }
    }
}
