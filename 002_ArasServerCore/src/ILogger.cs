/*
 * Declares the debug logging contract: opening and closing an XML event log, writing events and
 * user details to it, writing plain text logs, and the start tick and CPU readings used for
 * timing.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface ILogger
    {
        void debuglog(string reason, object msg);
        bool debuglogp();
        void session_abandon();
        int StartSoapTicks { get; set; }
        double StartSoapCpu { get; set; }
        bool IsCpuPerformanceLoggingEnabled { get; }
        bool IsEnabled { get; }
        void DebugLogSetup(string name, LoggerSettings settings);
        void DebugLogEndUp();
        void Log(string fileName, string msg);
        void LogMessage(XmlDocument inDom, XmlDocument outDom);
        void WriteLog(string logFile, string text);
        void WriteDebug(string debugFile, string text);
        void DebugLogUserInfo();
    }
}
