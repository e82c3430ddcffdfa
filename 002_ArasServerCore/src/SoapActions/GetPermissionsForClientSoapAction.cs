/*
 * Handles the GetPermissionsForClient SOAP action by passing both request and response XML
 * documents to an injected permissions service.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
  [SoapAction("GetPermissionsForClient")]
  internal sealed class GetPermissionsForClientSoapAction : IActionHandler
  {
    private readonly IPermissions _permissions;
    public GetPermissionsForClientSoapAction(IPermissions permissions)
    {
      _permissions = permissions;
    }
    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
      // Apply does no work of its own beyond this single call.
      _permissions.GetPermissions(inDom, outDom);
    }
  }
}
