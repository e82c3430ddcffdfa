/*
 * Maps the GetUserWorkingDirectory SOAP action onto IInnovatorUser.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("GetUserWorkingDirectory")]
internal sealed class GetUserWorkingDirectorySoapAction : IActionHandler
{
    private readonly IInnovatorUser _innovatorUser;

    public GetUserWorkingDirectorySoapAction(IInnovatorUser innovatorUser)
    {
        _innovatorUser = innovatorUser;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // SetUserWorkingDirectorySoapAction calls the setter on the same service.
        _innovatorUser.GetUserWorkingDirectory(inDom, outDom);
    }
}
