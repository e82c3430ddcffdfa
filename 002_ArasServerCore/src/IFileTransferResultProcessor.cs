/*
 * Declares a single Process call that receives the response XmlDocument to work on.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IFileTransferResultProcessor
    {
        void Process(XmlDocument outDom);
    }
}
