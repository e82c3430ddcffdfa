/*
 * Routes the UnlockAll SOAP action to a handler that calls the injected lock service with only the
 * response document.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions;

[SoapAction("UnlockAll")]
internal sealed record UnlockAll(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class UnlockAllHandler(ILockUnlock lockUnlock) : IActionHandler<UnlockAll>
{
    private readonly ILockUnlock _lockUnlock = lockUnlock;

    public void Invoke(UnlockAll action)
    {
        _lockUnlock.UnlockAll(action.OutDom);
    }
}
