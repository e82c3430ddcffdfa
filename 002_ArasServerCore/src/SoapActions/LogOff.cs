/*
 * Wraps the LogOff request and response XML in an action whose handler passes both documents on to
 * the logoff module.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("LogOff")]
internal sealed record LogOff(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class LogOffHandler(ILogoffModule logoffModule) : IActionHandler<LogOff>
{
    public void Invoke(LogOff action)
    {
        // The handler keeps no session state, so ending the session is left entirely to the logoff
        // module.
        logoffModule.Logoff(action.InDom, action.OutDom);
    }
}
