using System;
using System.Xml;


namespace Aras.Server.Core
{
    /// <summary>
    /// interface for CoreLogger module.
    /// </summary>
    internal interface ICoreLogger : ILogger
    {
        /// <summary>Log the message to the file</summary>
        /// <param name="fileName">logging file</param>
        /// <param name="msg">AML with error</param>
        void Log(string fileName, string msg);
        /// <summary>
        /// Logs a request document together with its response.
        /// </summary>
        void LogMessage(XmlDocument inDom, XmlDocument outDom);
        /// <summary>Log the message to the logFile with DateTime appended at the end</summary>
        /// <param name="logFile">logging file</param>
        /// <param name="text">message</param>
        void WriteLog(string logFile, string text);
        /// <summary>Log error from server</summary>
        /// <param name="debugFile">file where error will be stored</param>
        /// <param name="text">Message in error</param>
        void WriteDebug(string debugFile, string text);
        /// <summary>
        /// Takes no arguments, so the user data comes from the module's own state.
        /// </summary>
        void DebugLogUserInfo();
    }
}
