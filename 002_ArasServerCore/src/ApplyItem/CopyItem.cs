/*
 * Declares two copy request records, each holding an input and an output XmlDocument, and one
 * handler for each. Each handler passes both documents unchanged to the matching method of the
 * injected IExportImport service and keeps no other state.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Mediator;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("copy")]
[SoapAction("CopyItem")]
sealed record CopyItem(XmlDocument InDom, XmlDocument OutDom) : IAction;

/// <summary>
/// Two item action names and a SOAP alias are all attached to this one record type, so all three
/// share CopyItem2InternalHandler.
/// </summary>
[ItemAction("copyAsIs")]
[ItemAction("copyAsNew")]
[SoapAction("CopyItem2Internal", Alias = "copyitem2")]
sealed record CopyItem2Internal(XmlDocument InDom, XmlDocument OutDom) : IAction;

internal sealed class CopyItem2InternalHandler : IActionHandler<CopyItem2Internal> {

    private readonly IExportImport _exportImport;

    public CopyItem2InternalHandler(IExportImport exportImport){
        this._exportImport = exportImport;
    }

    public void Invoke(CopyItem2Internal action) {
        _exportImport.CopyItem2Internal(action.InDom, action.OutDom);
    }
}

internal sealed class CopyItemHandler : IActionHandler<CopyItem> {

    private readonly IExportImport _exportImport;

    public CopyItemHandler(IExportImport exportImport){
        this._exportImport = exportImport;
    }

    public void Invoke(CopyItem action) {
        _exportImport.CopyItem(action.InDom, action.OutDom);
    }
}
