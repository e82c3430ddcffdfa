using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

#nullable enable

namespace Aras.Server.Core.SoapActions
{
    /// <summary>
    /// Answers with the ItemType the request names and what the client needs to show it.
    /// </summary>
    [SoapAction("GetItemTypeForClient")]
    internal sealed record GetItemTypeForClient(XmlDocument InDom, XmlDocument OutDom) : IAction;

    /// <summary>
    /// Passes the request straight to IItemTypeModule.GetItemTypeForClient, which fills OutDom.
    /// </summary>
    internal sealed class GetItemTypeForClientHandler : IActionHandler<GetItemTypeForClient>
    {
        private readonly IItemTypeModule _itemTypeModule;

        public GetItemTypeForClientHandler(IItemTypeModule itemTypeModule)
        {
            _itemTypeModule = itemTypeModule;
        }

        public void Invoke(GetItemTypeForClient action)
        {
            _itemTypeModule.GetItemTypeForClient(action.InDom, action.OutDom);
        }
    }
}
