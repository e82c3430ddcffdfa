/*
 * Accepts the exclude relationship action and does nothing with it.
 */
using System.Xml;

namespace Aras.Server.Core.ApplyItem;

[ItemRelationshipAction("exclude")]
internal sealed class ExcludeRelsActionHandler : IItemRelationshipActionHandler
{
    /// <summary>
    /// The empty body leaves both outDom and applyItemRelsInstructions untouched.
    /// </summary>
    public void Apply(
        XmlDocument relDom,
        XmlDocument outDom,
        ItemTypeInfo sourceItInfo,
        ItemTypeInfo relItInfo,
        ApplyItemRelationshipsInstructions applyItemRelsInstructions)
    {
    }
}
