using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Deletes and purges items.
    /// </summary>
    internal interface IDelete
    {
        /// <summary>
        /// Deletes the items of inDom without an output document.
        /// </summary>
        void DeleteItem(XmlDocument inDom);
        void DeleteItem(XmlDocument inDom, XmlDocument outDom);
        /// <summary>
        /// Deletes by type name and ids without an input document.
        /// </summary>
        void DeleteItem(string itemTypeName, IList<string> ids);
        /// <summary>
        /// Purges the item; how it behaves is controlled by instructions.
        /// </summary>
        void PurgeItem(XmlDocument inDom, XmlDocument outDom, DeleteItemInstructions instructions);
        /// <summary>
        /// Reports whether an id has been deleted.
        /// </summary>
        bool IsIdDeleted(string id);
    }
}
