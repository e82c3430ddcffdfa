/*
 * Wraps the GetUserWorkingDirectory request and response XML in an action whose handler passes
 * both documents on to the user service.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("GetUserWorkingDirectory")]
internal sealed record GetUserWorkingDirectory(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class GetUserWorkingDirectoryHandler(IInnovatorUser innovatorUser) : IActionHandler<GetUserWorkingDirectory>
{
    public void Invoke(GetUserWorkingDirectory action)
    {
        // The directory lookup and writing the result into OutDom both happen inside the user
        // service.
        innovatorUser.GetUserWorkingDirectory(action.InDom, action.OutDom);
    }
}
