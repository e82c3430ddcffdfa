/*
 * Runs the GetAffectedItems SOAP action by forwarding both documents to
 * IWhereUsed.GetItemWhereUsedLegacy.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    [SoapAction("GetAffectedItems")]
    internal sealed class GetAffectedItemsSoapAction : ISoapActionHandler
    {
        private readonly IWhereUsed _whereUsed;

        public GetAffectedItemsSoapAction(IWhereUsed whereUsed)
        {
            _whereUsed = whereUsed;
        }

        public void Apply(XmlDocument inDom, XmlDocument outDom)
        {
            // GetItemWhereUsedSoapAction uses the same module but calls GetItemWhereUsed, so the
            // two actions differ only in this call.
            _whereUsed.GetItemWhereUsedLegacy(inDom, outDom);
        }
    }
}
