/*
 * Declares a call that returns an IFileTransferResultProcessor for a given request XmlNode.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IFileTransferResultModule
    {
        IFileTransferResultProcessor GetFileTransferResultProcessor(XmlNode inDom);
    }
}
