/*
 * Wraps the DeleteUsers request and response XML in an action whose handler passes both documents
 * on to the session manager.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("DeleteUsers")]
internal sealed record DeleteUsers(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class DeleteUsersHandler(IArasSessionManager arasSessionManager) : IActionHandler<DeleteUsers>
{
    public void Invoke(DeleteUsers action)
    {
        // Which users are deleted is read from InDom, not from the handler.
        arasSessionManager.DeleteUsers(action.InDom, action.OutDom);
    }
}
