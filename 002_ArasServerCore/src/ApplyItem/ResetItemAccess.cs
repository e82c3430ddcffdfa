/*
 * Handles access resets. The handler passes both documents unchanged to the permissions service,
 * which reads the request and fills the output.
 */
using System.Xml;

using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// The two item action names and the SOAP name all map to this one record, so every such request
/// reaches the same handler.
/// </summary>
[ItemAction("resetItemAccess")]
[ItemAction("resetAllItemsAccess")]
[SoapAction("ResetItemAccess")]
internal sealed record ResetItemAccess (XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class ResetItemAccessHandler : IActionHandler<ResetItemAccess>
{
    private readonly IPermissions _permissions;

    public ResetItemAccessHandler(IPermissions permissions)
        => _permissions = permissions;

    public void Invoke(ResetItemAccess action) => _permissions.ResetItemAccess(action.InDom, action.OutDom);
}
