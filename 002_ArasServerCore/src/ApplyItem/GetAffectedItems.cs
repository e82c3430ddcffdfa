/*
 * Binds the getAffectedItems item action and GetAffectedItems SOAP action to the legacy where-used
 * query. The handler gets IWhereUsed through its constructor and passes both documents unchanged
 * to GetItemWhereUsedLegacy, which appends one Item element per distinct referencing id to OutDom.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem
{
    [ItemAction("getAffectedItems")]
    [SoapAction("GetAffectedItems")]
    internal sealed record GetAffectedItems(XmlDocument InDom, XmlDocument OutDom) : IAction;

    internal sealed class GetAffectedItemsHandler : IActionHandler<GetAffectedItems>
    {
        private readonly IWhereUsed _whereUsed;

        public GetAffectedItemsHandler(IWhereUsed whereUsed)
        {
            _whereUsed = whereUsed;
        }

        public void Invoke(GetAffectedItems action)
        {
            _whereUsed.GetItemWhereUsedLegacy(action.InDom, action.OutDom);
        }
    }
}
