/*
 * Wraps the SetUserWorkingDirectory request and response XML in an action whose handler passes
 * both documents on to the user service.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("SetUserWorkingDirectory")]
internal sealed record SetUserWorkingDirectory(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class SetUserWorkingDirectoryHandler(IInnovatorUser innovatorUser) : IActionHandler<SetUserWorkingDirectory>
{
    public void Invoke(SetUserWorkingDirectory action)
    {
        // The new directory is read from InDom by the user service, which also fills OutDom.
        innovatorUser.SetUserWorkingDirectory(action.InDom, action.OutDom);
    }
}
