/*
 * Writes one new id, or a batch described by inDom, into outDom.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ISoapGuid
    {
        void GenerateNewGuid(XmlDocument outDom);
        void GenerateNewGuidEx(XmlDocument inDom, XmlDocument outDom);
    }
}
