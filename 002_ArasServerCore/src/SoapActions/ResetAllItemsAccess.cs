/*
 * Routes the ResetAllItemsAccess SOAP action to a handler that passes the request and response
 * documents unchanged to the injected permissions service.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core.SoapActions;

[SoapAction("ResetAllItemsAccess")]
internal sealed record ResetAllItemsAccess(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class ResetAllItemsAccessHandler(IPermissions permissions) : IActionHandler<ResetAllItemsAccess>
{
    private readonly IPermissions _permissions = permissions;

    public void Invoke(ResetAllItemsAccess action)
    {
        _permissions.ResetAllItemsAccess(action.InDom, action.OutDom);
    }
}
