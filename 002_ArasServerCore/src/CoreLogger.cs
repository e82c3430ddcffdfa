/*
 * Writes server diagnostics in several forms. It appends messages to per-file writers cached in
 * application state, and answers a SOAP log request with a status message. It also writes
 * timestamped entries to .log files in the server temp folder, formats exceptions from server-side
 * methods, and dumps user, session and server-variable details. The debug-log paths run only when
 * the inherited IsReadyToLog is true.
 */
using Aras.Logging;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.SoapActions;
using Aras.Utils;
using Aras.VisualBasic.CompilerServices;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Aras.Server.Core
{
    internal class CoreLogger : Logger, ICoreLogger
    {
        private readonly IInnovatorApplication applicationII;
        private readonly IInnovatorContext contextII;
        private readonly IFileSystem fileSystem;
        private readonly ILogonUserInfo logonUserInfo;
        private readonly IServerEnvironment serverEnvironment;
        private readonly ISoapActionNameTransformer soapActionNameTransformer;

        public CoreLogger(IInnovatorApplication applicationII, IInnovatorContext contextII, IFileSystem fileSystem, ILogonUserInfo logonUserInfo, IServerEnvironment serverEnvironment, ISoapActionNameTransformer soapActionNameTransformer)
        {
            this.soapActionNameTransformer = soapActionNameTransformer;
            this.applicationII = applicationII;
            this.contextII = contextII;
            this.fileSystem = fileSystem;
            this.logonUserInfo = logonUserInfo;
            this.serverEnvironment = serverEnvironment;
        }

        /// <summary>
        /// Appends msg to the file at the mapped path through a StreamWriter opened in append mode
        /// on first use and cached in application state under that path. Later calls reuse the same
        /// open writer.
        /// </summary>
        public void Log(string fileName, string msg)
        {
            // Both null and empty messages throw ArgumentNullException.
            if (string.IsNullOrEmpty(msg))
            {
                throw new ArgumentNullException("msg");
            }

            var fullFileName = serverEnvironment.ServerMapFileName(fileName);

            // Holding the application lock makes the lookup and the creation of the writer one
            // step, so two requests cannot open the same file twice. The finally block releases
            // the lock even if opening fails.
            applicationII.Lock();
            StreamWriter innovatorSW;

            try
            {
                innovatorSW = (StreamWriter)applicationII[fullFileName];
                if (innovatorSW == null)
                {
                    innovatorSW = new StreamWriter(fullFileName, true);
                    applicationII[fullFileName] = innovatorSW;
                }
            }
            finally
            {
                applicationII.Unlock();
            }

            // Locking on the writer keeps concurrent messages to the same file from interleaving,
            // while different files are written independently.
            lock (innovatorSW)
            {
                innovatorSW.Write(msg);
                // A newline is added only when the message lacks one, so every entry ends on its
                // own line without a doubled break.
                if (!msg.EndsWith(Environment.NewLine, StringComparison.Ordinal))
                {
                    innovatorSW.Write(Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Takes the text of the first message element anywhere in inDom, or "no message" if there
        /// is none. If the debug log is ready, it logs that text and writes "ok" into outDom;
        /// otherwise it writes "debug log not open".
        /// </summary>
        public void LogMessage(XmlDocument inDom, XmlDocument outDom)
        {
            if (inDom == null)
            {
                throw new ArgumentNullException("inDom");
            }

            if (outDom == null)
            {
                throw new ArgumentNullException("outDom");
            }

            XmlNode workNode = inDom.SelectSingleNode("//message");
            string logMessage = "no message";
            if (workNode != null)
            {
                logMessage = workNode.InnerText;
            }

            if (IsReadyToLog)
            {
                debuglog(nameof(LogMessage), logMessage);
                Soap.MakeResponseMessage(outDom, "ok", contextII.GetDecodedHeader("SOAPACTION"), soapActionNameTransformer);
            }
            else
            {
                Soap.MakeResponseMessage(outDom, "debug log not open", contextII.GetDecodedHeader("SOAPACTION"), soapActionNameTransformer);
            }
        }

        public void WriteLog(string logFile, string text)
        {
            // The name is validated before it is joined to the temp folder path, and ".log" is
            // then appended, so "trace" becomes trace.log in that folder.
            FilePathValidation.ValidateFileName(logFile);

            logFile = Path.Combine(serverEnvironment.GetTempFolderPath(), logFile + ".log");
            // Each entry is a line break, the local time, the DATABASE header and a colon, then
            // the text on its own line and a closing line break. The time is formatted with the
            // invariant culture.
            string line = FormattableString.Invariant($"\r\n{DateTime.Now} {contextII.GetDecodedHeader("DATABASE")} :\r\n{text}\r\n");
            fileSystem.SaveTextData(logFile, line, true);
        }

        /// <summary>
        /// Works like WriteLog, but the entry header holds only the time and no database name.
        /// </summary>
        public void WriteDebug(string debugFile, string text)
        {
            FilePathValidation.ValidateFileName(debugFile);

            string @class = Path.Combine(serverEnvironment.GetTempFolderPath(), debugFile + ".log");

            string line = FormattableString.Invariant($"\r\n{DateTime.Now} :\r\n{text}\r\n");
            fileSystem.SaveTextData(@class, line, true);
        }

        /// <summary>
        /// Reports the exception and, if present, only its immediate inner exception, marked
        /// "Inner" after blank lines. Deeper inner exceptions are left out.
        /// </summary>
        internal static string FormatIomeException(Exception e, string methodName, string methodType)
        {
            string innerInfo = (e.InnerException == null) ? string.Empty : FormattableString.Invariant($"\r\n\r\n\r\nInner {FormatIomeExceptionPart(e.InnerException, methodName, methodType)}");
            string mainInfo = FormatIomeExceptionPart(e, methodName, methodType);
            return FormattableString.Invariant($"{mainInfo}{innerInfo}");
        }

        private static string FormatIomeExceptionPart(Exception e, string methodName, string methodType)
        {
            return FormattableString.Invariant($"Exception in server-side method {methodName} (Type is {methodType}) :\r\n{e.Message}\r\n\r\nSource :\r\n\r\n{e.Source}\r\n\r\nStack Trace :\r\n\r\n{e.StackTrace}");
        }

        /// <summary>
        /// Logs the user id, login name, client IP, database header, session id, executing assembly
        /// and machine name, then each listed server variable under its own name.
        /// </summary>
        public void DebugLogUserInfo()
        {
            if (IsReadyToLog)
            {
                debuglog("GetUserID", logonUserInfo.ArasUserId);
                debuglog("GetLoginName", logonUserInfo.ArasUser);
                debuglog("GetUserIPAddr", contextII.ClientIPAddress);
                debuglog("DatabaseName", contextII.GetDecodedHeader("DATABASE"));
                debuglog("arasSESSID", contextII.Session.ArasSessionId);
                debuglog("ExecutingAssembly", System.Reflection.Assembly.GetExecutingAssembly().GetName().FullName);
                debuglog("MachineName", serverEnvironment.ServerMashineName());

                string[] dumpedServerVariables = { "LOCAL_ADDR", "APPL_MD_PATH", "PATH_TRANSLATED", "HTTP_HOST", "URL", "SERVER_NAME", "SERVER_PORT", "SERVER_PORT_SECURE", "SERVER_PROTOCOL", "SERVER_SOFTWARE", "HTTP_USER_AGENT", "AUTH_TYPE", "AUTH_USER", "LOGON_USER", "REMOTE_USER" };
                Array.ForEach(dumpedServerVariables
                , x => debuglog(x, contextII.ServerVariables[x])
                );
            }
        }
    }
}
