/*
 * Declares keyed name rebuilding. A bool check applies to one item type, and rebuild overloads
 * work by ids of one item type, by item type names, or by request XML.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IKeyedName
    {
        bool IsRebuildKeyedNameRequired(ItemTypeInfo itemType);
        void RebuildKeyedName(ItemTypeInfo itemType, IList<string> idlist);
        void RebuildKeyedName(string[] itemTypeNames);
        void RebuildKeyedName(XmlNode inDom, XmlDocument outDom);
    }
}
