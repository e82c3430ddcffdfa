/*
 * Handles skip for items and relationships. A relationship whose action is get also comes here, so
 * it is run through SkipItem rather than GetItemActionHandler.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("skip")]
[ItemRelationshipAction("get")]
[ItemRelationshipAction("skip")]
[SoapAction("SkipItem")]
internal sealed class SkipItemActionHandler : IActionHandler, IItemRelationshipActionHandler
{
    private readonly ISkipItemModule _skipItem;

    public SkipItemActionHandler(ISkipItemModule skipItem)
    {
        _skipItem = skipItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // Both documents pass straight to ISkipItemModule.
        _skipItem.SkipItem(inDom, outDom);
    }

    public void Apply(
        XmlDocument relDom,
        XmlDocument outDom,
        ItemTypeInfo sourceItInfo,
        ItemTypeInfo relItInfo,
        ApplyItemRelationshipsInstructions applyItemRelsInstructions)
    {
        // Relationship skips reuse the item path and ignore the type infos and
        // applyItemRelsInstructions.
        Apply(relDom, outDom);
    }
}
