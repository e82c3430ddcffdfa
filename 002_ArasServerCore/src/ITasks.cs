/*
 * Declares one assigned-tasks call over a request and a response XmlDocument.
 */
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ITasks
    {
        void GetAssignedTasks(XmlDocument inDom, XmlDocument outDom);
    }
}
