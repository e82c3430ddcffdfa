/*
 * Declares one skip-item call over a request and a response XmlDocument.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface ISkipItemModule
    {
        void SkipItem(XmlDocument inDom, XmlDocument outDom);
    }
}
