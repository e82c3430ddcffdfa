/*
 * Declares GUID generation calls that take a response document, and one of them also takes a
 * request.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface ISoapGuid
    {
        void GenerateNewGuid(XmlDocument outDom);
        void GenerateNewGuidEx(XmlDocument inDom, XmlDocument outDom);
    }
}
