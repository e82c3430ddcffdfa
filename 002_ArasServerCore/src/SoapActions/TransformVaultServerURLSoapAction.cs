/*
 * Maps the TransformVaultServerURL SOAP action onto IVaultServer.TransformVaultServerUrl.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

[SoapAction("TransformVaultServerURL")]
internal sealed class TransformVaultServerURLSoapAction : IActionHandler
{
    private readonly IVaultServer _vaultServer;

    public TransformVaultServerURLSoapAction(IVaultServer vaultServer)
    {
        _vaultServer = vaultServer;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // VaultServerEventActionHandler shares the IVaultServer service.
        _vaultServer.TransformVaultServerUrl(inDom, outDom);
    }
}
