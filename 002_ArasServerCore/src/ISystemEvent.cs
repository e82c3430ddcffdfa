/*
 * Fires one EventSpecificData event on a request document, returning an XmlDocument, and writes
 * system log records.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal interface ISystemEvent
    {
        XmlDocument Fire(XmlDocument inDom, object eventData);
        void CreateSystemLogRecord(string methodName, string loginName, string comment);
        EventSpecificData EventType { get; }
    }
}
