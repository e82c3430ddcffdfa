/*
 * Tells whether an item type needs its keyed names rebuilt, and rebuilds them by item type and id
 * list, by item type names, or from a request document.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IKeyedName
    {
        bool IsRebuildKeyedNameRequired(ItemTypeInfo itemType);
        void RebuildKeyedName(ItemTypeInfo itemType, IList<string> idlist);
        void RebuildKeyedName(string[] itemTypeNames);
        void RebuildKeyedName(XmlNode inDom, XmlDocument outDom);
    }
}
