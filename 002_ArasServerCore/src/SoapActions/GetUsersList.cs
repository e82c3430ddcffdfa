/*
 * Wraps the GetUsersList request and response XML in an action whose handler passes both documents
 * on to the session manager.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("GetUsersList")]
internal sealed record GetUsersList(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class GetUsersListHandler(IArasSessionManager arasSessionManager) : IActionHandler<GetUsersList>
{
    public void Invoke(GetUsersList action)
    {
        // Filtering and formatting of the list are left to the session manager.
        arasSessionManager.GetUsersList(action.InDom, action.OutDom);
    }
}
