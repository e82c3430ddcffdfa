/*
 * Forwards the VaultApplyItem SOAP action to the vault action processor it shares with
 * VaultApplyAMLSoapAction.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("VaultApplyItem")]
internal sealed class VaultApplyItemSoapAction : IActionHandler
{
    /// <summary>
    /// Equal to the SoapAction name; the shared processor receives it as the only sign that this
    /// call came from VaultApplyItem and not VaultApplyAml.
    /// </summary>
    private const string ActionName = "VaultApplyItem";
    private readonly IVaultActionProcessor _vaultActionProcessor;

    public VaultApplyItemSoapAction(IVaultActionProcessor vaultActionProcessor)
    {
        _vaultActionProcessor = vaultActionProcessor;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        _vaultActionProcessor.Process(inDom, outDom, ActionName);
    }
}
