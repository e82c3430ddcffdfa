/*
 * Writes the next value of a sequence named in itemDom into responseDom.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ISequence
    {
        void GetNextSequence(XmlDocument itemDom, XmlDocument responseDom);
    }
}
