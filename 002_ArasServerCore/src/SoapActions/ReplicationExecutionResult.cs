using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Core.SoapActions;

/// <summary>
/// Bound to "ReplicationExecutionResult": a vault's result of a replication transaction (InDom)
/// goes to the vault response processor, which answers into OutDom.
/// </summary>
[SoapAction("ReplicationExecutionResult")]
internal sealed record ReplicationExecutionResult(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class ReplicationExecutionResultHandler(IVaultResponseModule vaultResponseModule) : IActionHandler<ReplicationExecutionResult>
{
    public void Invoke(ReplicationExecutionResult action)
    {
        vaultResponseModule.GetVaultResponseProcessor(action.InDom).Process(action.OutDom);
    }
}
