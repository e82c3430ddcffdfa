/*
 * Runs the GetItemWhereUsed SOAP action by forwarding both documents to
 * IWhereUsed.GetItemWhereUsed.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction(Name)]
    internal sealed class GetItemWhereUsedSoapAction : ISoapActionHandler
    {
        private const string Name = "GetItemWhereUsed";
        private readonly IWhereUsed _whereUsed;

        public GetItemWhereUsedSoapAction(IWhereUsed whereUsed)
        {
            _whereUsed = whereUsed;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            // The legacy variant, GetItemWhereUsedLegacy, is reached through the GetAffectedItems
            // action instead.
            _whereUsed.GetItemWhereUsed(inDom ,outDom);
        }
    }
}
