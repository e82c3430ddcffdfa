/*
 * Maps the ValidateUser SOAP action onto IPermissions.ValidateUser.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("ValidateUser")]
internal sealed class ValidateUserSoapAction : IActionHandler
{
    private readonly IPermissions _permissions;

    public ValidateUserSoapAction(IPermissions permissions)
    {
        _permissions = permissions;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // ResetItemAccessActionHandler uses the same IPermissions service.
        _permissions.ValidateUser(inDom, outDom);
    }
}
