/*
 * Forwards the VaultApplyAml SOAP action to the vault action processor it shares with
 * VaultApplyItemSoapAction.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("VaultApplyAml")]
internal sealed class VaultApplyAMLSoapAction : IActionHandler
{
    /// <summary>
    /// Equal to the SoapAction name; it is the only argument that tells the shared processor this
    /// call apart from VaultApplyItem.
    /// </summary>
    private const string ActionName = "VaultApplyAml";
    private readonly IVaultActionProcessor _vaultActionProcessor;

    public VaultApplyAMLSoapAction(IVaultActionProcessor vaultActionProcessor)
    {
        _vaultActionProcessor = vaultActionProcessor;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        _vaultActionProcessor.Process(inDom, outDom, ActionName);
    }
}
