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
/// <param name="AddItemAdditionalInfo">The add item additional info.</param>
/// <param name="LockUnlockItemAdditionalInfo">The lock unlock item additional info.</param>
[ItemAction("merge")]
internal sealed record MergeItemWithAdditionalInfo(
    XmlDocument InDom,
    XmlDocument OutDom,
    AddItemInternal.AddItemImplementationAdditionalInfo AddItemAdditionalInfo,
    LockUnlock.LockUnlockItemAdditionalInfo LockUnlockItemAdditionalInfo) : IAction;

/// <summary>
/// Handles the "merge" item action when add and lock/unlock details come with it; this record has
/// no SOAP action.
/// </summary>
internal sealed class MergeItemWithAdditionalInfoHandler : IActionHandler<MergeItemWithAdditionalInfo>
{
    private readonly IMergeItemModule _mergeItem;

    public MergeItemWithAdditionalInfoHandler(IMergeItemModule mergeItem)
        => _mergeItem = mergeItem;

    /// <summary>
    /// Uses the overload that takes the add details and OutDom by value.
    /// LockUnlockItemAdditionalInfo is carried by the record but not passed to the module.
    /// </summary>
    public void Invoke(MergeItemWithAdditionalInfo action)
        => _mergeItem.MergeItem(action.InDom, action.AddItemAdditionalInfo, action.OutDom);
}
