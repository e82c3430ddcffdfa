/*
 * Handles the VaultServerEvent item action; no SOAP name is declared for it.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("VaultServerEvent")]
internal sealed class VaultServerEventActionHandler : IActionHandler
{
    private readonly IVaultServer _vaultServer;

    public VaultServerEventActionHandler(IVaultServer vaultServer)
    {
        _vaultServer = vaultServer;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // The whole request and response documents go to IVaultServer.ApplyVaultServerEvents.
        _vaultServer.ApplyVaultServerEvents(inDom, outDom);
    }
}
