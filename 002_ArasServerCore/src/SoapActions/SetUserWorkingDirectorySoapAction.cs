/*
 * Maps the SetUserWorkingDirectory SOAP action onto IInnovatorUser.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("SetUserWorkingDirectory")]
internal sealed class SetUserWorkingDirectorySoapAction : IActionHandler
{
    private readonly IInnovatorUser _innovatorUser;

    public SetUserWorkingDirectorySoapAction(IInnovatorUser innovatorUser)
    {
        _innovatorUser = innovatorUser;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // GetUserWorkingDirectorySoapAction calls the getter on the same service.
        _innovatorUser.SetUserWorkingDirectory(inDom, outDom);
    }
}
