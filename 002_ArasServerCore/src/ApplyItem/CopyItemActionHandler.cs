/*
 * Maps the copy item action and the CopyItem SOAP action onto IExportImport.CopyItem.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("copy")]
[SoapAction("CopyItem")]
internal sealed class CopyItemActionHandler : IActionHandler
{
    private readonly IExportImport _exportImport;

    public CopyItemActionHandler(IExportImport exportImport)
    {
        _exportImport = exportImport;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // Both documents are passed through unchanged.
        _exportImport.CopyItem(inDom, outDom);
    }
}
