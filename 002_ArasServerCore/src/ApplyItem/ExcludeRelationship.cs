/*
 * Declares an exclude relationship record with the same fields as the edit relationship record,
 * and a handler whose Invoke leaves the documents and instructions untouched.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Mediator;

namespace Aras.Server.Core.ApplyItem;

[ItemRelationshipAction("exclude")]
sealed record ExcludeRelationship(XmlDocument RelDom, XmlDocument OutDom, ItemTypeInfo SourceItInfo, ItemTypeInfo RelItInfo, ApplyItemRelationshipsInstructions ApplyItemRelsInstructions) : IAction;

internal sealed class ExcludeRelationshipHandler : IActionHandler<ExcludeRelationship> {

    public void Invoke(ExcludeRelationship action) {
    }
}
