/*
 * Handles a skip request from inDom, writing the result into outDom.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ISkipItemModule
    {
        void SkipItem(XmlDocument inDom, XmlDocument outDom);
    }
}
