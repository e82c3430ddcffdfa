/*
 * Sends the three sync relationship actions to one generic method-apply call. Any difference
 * between them has to be carried by the relationship XML.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemRelationshipAction("dss_syncUpdate")]
[ItemRelationshipAction("dss_syncAdd")]
[ItemRelationshipAction("dss_syncPurge")]
internal sealed class ApplyMethodItemRelsActionHandler : IItemRelationshipActionHandler
{
    private readonly IApplyMethod _applyMethod;

    public ApplyMethodItemRelsActionHandler(IApplyMethod applyMethod)
    {
        _applyMethod = applyMethod;
    }

    public void Apply(
        XmlDocument relDom,
        XmlDocument outDom,
        ItemTypeInfo sourceItInfo,
        ItemTypeInfo relItInfo,
        ApplyItemRelationshipsInstructions applyItemRelsInstructions)
    {
        // Only relDom and outDom are used; both type infos and applyItemRelsInstructions are
        // ignored, so the caller's rebuild flags stay as they were.
        _applyMethod.Apply(relDom, outDom);
    }
}
