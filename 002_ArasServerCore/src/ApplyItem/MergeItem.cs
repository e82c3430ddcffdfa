using System.Xml;

using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Merges <paramref name="InDom"/> item in two-steps approach.
/// Step 1 - set existing system properties or add new ones.
/// Step 2 - take returned document and reference all properties as about action.
///          Save as action name if specified in InDom.
/// </summary>
/// <param name="InDom">The in dom.</param>
/// <param name="OutDom">The out dom.</param>
[ItemAction("merge")]
[SoapAction("MergeItem")]
internal sealed record MergeItem(XmlDocument InDom, XmlDocument OutDom) : IAction;

/// <summary>
/// Handles the "merge" item action and the MergeItem SOAP action by passing both documents to the
/// merge module.
/// </summary>
internal sealed class MergeItemHandler : IActionHandler<MergeItem>
{
    private readonly IMergeItemModule _mergeItem;

    public MergeItemHandler(IMergeItemModule mergeItem)
        => _mergeItem = mergeItem;

    public void Invoke(MergeItem action)
    {
        // Copied to a local because a record property cannot be passed by ref; any document the
        // module assigns back to it is dropped.
        var outDom = action.OutDom;
        _mergeItem.MergeItem(action.InDom, ref outDom);
    }
}
