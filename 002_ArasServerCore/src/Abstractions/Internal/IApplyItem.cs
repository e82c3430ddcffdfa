using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Applies the items of a request document and writes the result into the response document.
    /// </summary>
    internal interface IApplyItem
    {
        void ApplyItem(XmlDocument inDom, XmlDocument outDom);

        void ApplyItem(XmlDocument inDom, XmlDocument outDom, AddItemInternal.AddItemImplementationAdditionalInfo addItemAdditionalInfo, LockUnlock.LockUnlockItemAdditionalInfo lockUnlockItemAdditionalInfo);

        void ApplyItemRelationships(XmlElement itemNode, XmlDocument outDom, bool ignorePermissions);

        /// <summary>
        /// relationshipsHandler gets the relationship elements and returns a bool.
        /// </summary>
        void ApplyItemRelationships(XmlElement itemNode, XmlDocument outDom, Func<IEnumerable<XmlElement>, bool> relationshipsHandler, bool ignorePermissions);
    }
}
