/*
 * Wraps the GetCurrentUserID request and response XML in an action whose handler asks the injected
 * variables service for the current user's id.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("GetCurrentUserID")]
internal sealed record GetCurrentUserID(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class GetCurrentUserIDHandler(IVariables variables) : IActionHandler<GetCurrentUserID>
{
    public void Invoke(GetCurrentUserID action)
    {
        // Only OutDom is passed on, so the request XML in InDom is not read here.
        variables.GetCurrentUserId(action.OutDom);
    }
}
