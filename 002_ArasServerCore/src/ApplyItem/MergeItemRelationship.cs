using System.Xml;

using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

/// <summary>
/// Merges <paramref name="RelDom"/> item in two-steps approach.
/// Step 1 - set existing system properties or add new ones.
/// Step 2 - take returned document and reference all properties as about action.
///          Save as action name if specified in InDom.
/// </summary>
/// <param name="RelDom">The rel dom.</param>
/// <param name="OutDom">The out dom.</param>
/// <param name="SourceItInfo">The source it info.</param>
/// <param name="RelItInfo">The rel it info.</param>
/// <param name="ApplyItemRelsInstructions">The apply item rels instructions.</param>
[ItemRelationshipAction("merge")]
internal sealed record MergeItemRelationship(
    XmlDocument RelDom,
    XmlDocument OutDom,
    ItemTypeInfo SourceItInfo,
    ItemTypeInfo RelItInfo,
    ApplyItemRelationshipsInstructions ApplyItemRelsInstructions) : IAction;

/// <summary>
/// Handles "merge" on relationship items. Only RelDom and OutDom reach the module; the source and
/// relationship item type info and the relationship instructions are not passed on.
/// </summary>
internal sealed class MergeItemRelationshipHandler : IActionHandler<MergeItemRelationship>
{
    private readonly IMergeItemModule _mergeItem;

    public MergeItemRelationshipHandler(IMergeItemModule mergeItem)
        => _mergeItem = mergeItem;

    public void Invoke(MergeItemRelationship action)
    {
        // Copied to a local because a record property cannot be passed by ref; any document the
        // module assigns back to it is dropped.
        var outDom = action.OutDom;
        _mergeItem.MergeItem(action.RelDom, ref outDom);
    }
}
