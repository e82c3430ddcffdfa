/*
 * Routes the TransformVaultServerURL SOAP action to the vault server: the action record carries
 * the request and response XML documents, and the handler passes both to
 * IVaultServer.TransformVaultServerUrl.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

#nullable enable

namespace Aras.Server.Core.SoapActions
{
    /// <summary>
    /// Handles SoapActions
    /// </summary>
    [SoapAction("TransformVaultServerURL")]
    internal sealed record TransformVaultServerURL(XmlDocument InDom, XmlDocument OutDom) : IAction;

    internal sealed class TransformVaultServerURLHandler : IActionHandler<TransformVaultServerURL>
    {
        private readonly IVaultServer _vaultServer;

        public TransformVaultServerURLHandler(IVaultServer vaultServer)
        {
            _vaultServer = vaultServer;
        }

        /// <summary>
        /// Adds no logic of its own; any result or exception comes from the vault server.
        /// </summary>
        public void Invoke(TransformVaultServerURL action)
        {
            _vaultServer.TransformVaultServerUrl(action.InDom, action.OutDom);
        }
    }
}
