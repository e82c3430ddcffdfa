/*
 * Handles VaultServerEvent by passing its two documents unchanged to the injected IVaultServer's
 * ApplyVaultServerEvents. The handler holds no state or logic beyond that one dependency.
 */
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem
{
    internal sealed class VaultServerEventHandler : IActionHandler<VaultServerEvent>
    {
        private readonly IVaultServer _vaultServer;

        public VaultServerEventHandler(IVaultServer vaultServer)
        {
            _vaultServer = vaultServer;
        }

        public void Invoke(VaultServerEvent action)
        {
            _vaultServer.ApplyVaultServerEvents(action.InDom, action.OutDom);
        }
    }
}
