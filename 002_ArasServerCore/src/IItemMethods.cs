/*
 * Declares one affected-items call over a request and a response XmlDocument.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IItemMethods
    {
        void GetAffectedItems(XmlDocument inDom, XmlDocument outDom);
    }
}
