/*
 * Handles the copyAsIs and copyAsNew item actions and the CopyItem2Internal SOAP action, which is
 * also declared under an alias, through one shared call.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("copyAsIs")]
[ItemAction("copyAsNew")]
[SoapAction("CopyItem2Internal", Alias = "copyitem2")]
internal sealed class CopyItem2InternalActionHandler : IActionHandler
{
    private readonly IExportImport _exportImport;

    public CopyItem2InternalActionHandler(IExportImport exportImport)
    {
        _exportImport = exportImport;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // No action name is passed, so any difference between copyAsIs and copyAsNew must come
        // from inDom.
        _exportImport.CopyItem2Internal(inDom, outDom);
    }
}
