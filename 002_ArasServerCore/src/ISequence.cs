/*
 * Declares one next-sequence call over an item query document and a response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface ISequence
    {
        void GetNextSequence(XmlDocument itemDom, XmlDocument responseDom);
    }
}
