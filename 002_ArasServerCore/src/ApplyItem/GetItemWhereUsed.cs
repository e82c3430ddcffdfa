/*
 * Registers the GetItemWhereUsed action under its item-action and SOAP names. The handler gets
 * IWhereUsed through its constructor and forwards the request and response documents to the
 * strategy-based where-used lookup, which fills OutDom.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem
{
    [ItemAction("getItemWhereUsed")]
    [SoapAction("GetItemWhereUsed")]
    internal sealed record GetItemWhereUsed(XmlDocument InDom, XmlDocument OutDom) : IAction;

    internal sealed class GetItemWhereUsedHandler : IActionHandler<GetItemWhereUsed>
    {
        private readonly IWhereUsed _whereUsed;

        public GetItemWhereUsedHandler(IWhereUsed whereUsed)
        {
            _whereUsed = whereUsed;
        }

        public void Invoke(GetItemWhereUsed action)
        {
            _whereUsed.GetItemWhereUsed(action.InDom, action.OutDom);
        }
    }
}
