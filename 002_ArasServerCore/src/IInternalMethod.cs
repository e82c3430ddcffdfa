/*
 * Runs an internal method over request and response documents plus event data.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IInternalMethod
    {
        void Main(XmlDocument inDom, XmlDocument outDom, object eventData);
    }
}
