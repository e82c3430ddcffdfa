/*
 * Contract for handling a replication request that arrives as an XML document.
 */
using System.Xml;

namespace Aras.Server.Replication
{
    interface IRequestProcessor
    {
        void Process(XmlDocument inDom);
    }
}
