/*
 * Describes deleting a relationship. Besides the relationship XML and the output document, it
 * carries type information for the source and relationship item types, plus the instructions for
 * applying relationships. DeleteItemHandler in DeleteItem.cs takes this action and passes RelDom
 * and OutDom to IDelete.DeleteItem. The same name string "delete" is registered here through
 * ItemRelationshipActionAttribute rather than ItemActionAttribute.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemRelationshipActionAttribute("delete")]
internal sealed record DeleteItemRelationship : IAction
{
    public DeleteItemRelationship
    (
        XmlDocument RelDom,
        XmlDocument OutDom,
        ItemTypeInfo SourceItInfo,
        ItemTypeInfo RelItInfo,
        ApplyItemRelationshipsInstructions ApplyItemRelsInstructions)
    {
        this.RelDom = RelDom;
        this.OutDom = OutDom;
        this.SourceItInfo = SourceItInfo;
        this.RelItInfo = RelItInfo;
        this.ApplyItemRelsInstructions = ApplyItemRelsInstructions;
    }

    public XmlDocument RelDom { get; init; }

    public XmlDocument OutDom { get; init; }

    public ItemTypeInfo SourceItInfo { get; init; }

    public ItemTypeInfo RelItInfo { get; init; }

    public ApplyItemRelationshipsInstructions ApplyItemRelsInstructions { get; init; }

    /// <summary>
    /// Out parameters follow the constructor order, so positional patterns see RelDom first.
    /// </summary>
    public void Deconstruct
    (
        out XmlDocument RelDom,
        out XmlDocument OutDom,
        out ItemTypeInfo SourceItInfo,
        out ItemTypeInfo RelItInfo,
        out ApplyItemRelationshipsInstructions ApplyItemRelsInstructions)
    {
        RelDom = this.RelDom;
        OutDom = this.OutDom;
        SourceItInfo = this.SourceItInfo;
        RelItInfo = this.RelItInfo;
        ApplyItemRelsInstructions = this.ApplyItemRelsInstructions;
    }
}
