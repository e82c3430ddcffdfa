/*
 * Declares applying an update request from one document into another.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IApplyUpdate
    {
        void Apply(XmlDocument inDom, XmlDocument outDom);
    }
}
