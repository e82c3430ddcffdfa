/*
 * Declares a contract for applying a relationship action, using source and relationship item type
 * info, and writing results into an output XML document.
 */
using System.Xml;

namespace Aras.Server.Core.ApplyItem
{
    internal interface IItemRelationshipActionHandler
    {
        void Apply(XmlDocument relDom, XmlDocument outDom, ItemTypeInfo sourceItInfo, ItemTypeInfo relItInfo, ApplyItemRelationshipsInstructions applyItemRelsInstructions);
    }
}
