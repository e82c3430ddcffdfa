/*
 * Maps the resetItemAccess and resetAllItemsAccess item actions and the ResetItemAccess SOAP
 * action to IPermissions.ResetItemAccess.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("resetItemAccess")]
[ItemAction("resetAllItemsAccess")]
[SoapAction("ResetItemAccess")]
internal sealed class ResetItemAccessActionHandler : IActionHandler
{
    private readonly IPermissions _permissions;

    public ResetItemAccessActionHandler(IPermissions permissions)
    {
        _permissions = permissions;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // No action name is passed, so the single-item or all-items scope must come from inDom.
        _permissions.ResetItemAccess(inDom, outDom);
    }
}
