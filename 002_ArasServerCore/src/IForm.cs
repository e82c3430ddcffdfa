/*
 * Declares two form operations that each take a request XmlDocument and a response XmlDocument.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IForm
    {
        void FormFromItemType(XmlDocument inDom, XmlDocument outDom);
        void RebuildViewInternal(XmlDocument inDom, XmlDocument outDom);
    }
}
