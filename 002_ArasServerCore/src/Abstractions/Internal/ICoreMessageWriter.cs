using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Writes request, response and debug messages to the server log files.
    /// </summary>
    internal interface ICoreMessageWriter
    {
        void Log(string fileName, string msg);
        void LogMessage(XmlDocument inDom, XmlDocument outDom);
        void WriteDebug(string debugFile, string text);
    }
}
