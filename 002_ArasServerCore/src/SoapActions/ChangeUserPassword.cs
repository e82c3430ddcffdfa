/*
 * Wraps the ChangeUserPassword request and response XML in an action whose handler passes both
 * documents on to the injected user service.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("ChangeUserPassword")]
internal sealed record ChangeUserPassword(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class ChangeUserPasswordHandler(IInnovatorUser innovatorUser) : IActionHandler<ChangeUserPassword>
{
    public void Invoke(ChangeUserPassword action)
    {
        // Any reply is written into OutDom, since Invoke returns nothing.
        innovatorUser.ChangeUserPassword(action.InDom, action.OutDom);
    }
}
