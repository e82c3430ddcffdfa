/*
 * Bundles the XML request and response documents with two additional-info objects into one
 * immutable create action, and the handler forwards it to an injected ICreateItemModule. The
 * constructor and Deconstruct keep the same four-argument order, so positional deconstruction
 * yields InDom, OutDom, then the two info objects.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemActionAttribute("create")]
internal sealed record CreateItemWithAdditionalInfo : IAction
{
    /// <summary>
    /// No argument checks are made here; each value, null included, is stored as given.
    /// </summary>
    public CreateItemWithAdditionalInfo
    (
        XmlDocument InDom,
        XmlDocument OutDom,
        AddItemInternal.AddItemImplementationAdditionalInfo AddItemAdditionalInfo,
        LockUnlock.LockUnlockItemAdditionalInfo LockUnlockItemAdditionalInfo)
    {
        this.InDom = InDom;
        this.OutDom = OutDom;
        this.AddItemAdditionalInfo = AddItemAdditionalInfo;
        this.LockUnlockItemAdditionalInfo = LockUnlockItemAdditionalInfo;
    }

    public XmlDocument InDom { get; init; }

    public XmlDocument OutDom { get; init; }

    public AddItemInternal.AddItemImplementationAdditionalInfo AddItemAdditionalInfo { get; init; }

    public LockUnlock.LockUnlockItemAdditionalInfo LockUnlockItemAdditionalInfo { get; init; }

    public void Deconstruct
    (
        out XmlDocument InDom,
        out XmlDocument OutDom,
        out AddItemInternal.AddItemImplementationAdditionalInfo AddItemAdditionalInfo,
        out LockUnlock.LockUnlockItemAdditionalInfo LockUnlockItemAdditionalInfo)
    {
        InDom = this.InDom;
        OutDom = this.OutDom;
        AddItemAdditionalInfo = this.AddItemAdditionalInfo;
        LockUnlockItemAdditionalInfo = this.LockUnlockItemAdditionalInfo;
    }
}

internal sealed class CreateItemWithAdditionalInfoHandler : IActionHandler<CreateItemWithAdditionalInfo>
{
    private readonly ICreateItemModule _createItem;

    public CreateItemWithAdditionalInfoHandler(ICreateItemModule createItem) => _createItem = createItem;

    /// <summary>
    /// Uses the two-argument CreateItem overload, so no additional info reaches the module along
    /// this path.
    /// </summary>
    public void Apply(XmlDocument inDom, XmlDocument outDom) => _createItem.CreateItem(inDom, outDom);

    /// <summary>
    /// The module takes the additional info between the input and output documents, unlike the
    /// record's own order of InDom, OutDom, then info.
    /// </summary>
    public void Invoke(CreateItemWithAdditionalInfo action) =>
        _createItem.CreateItem(action.InDom, action.AddItemAdditionalInfo, action.OutDom);
}
