using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Adds file-based logging on top of the debug log of Aras.Logging.ILogger.
    /// </summary>
    internal interface ICoreLogger : Aras.Logging.ILogger
    {
        void Log(string fileName, string msg);

        void LogMessage(XmlDocument inDom, XmlDocument outDom);

        void WriteLog(string logFile, string text);

        void WriteDebug(string debugFile, string text);
        
        void DebugLogUserInfo();
    }
}
