/*
 * Writes the affected items for a request in inDom into outDom.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IItemMethods
    {
        void GetAffectedItems(XmlDocument inDom, XmlDocument outDom);
    }
}
