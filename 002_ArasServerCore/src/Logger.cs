/*
 * Writes debug events as XML elements appended to a per-name log file in a configured folder, and
 * writes plain text lines to other files. DebugLogSetup has to run first: it picks or creates the
 * file, writes the opening LOGFILE tag and sets the ready flag that debuglog, debuglogp and
 * DebugLogEndUp check. Each event records the milliseconds since the previous event of the same
 * instance and, when enabled, the process CPU seconds. DebugLogEndUp writes the closing tag once
 * the session is abandoned or the size limit is reached, so the next setup starts a new file. One
 * static lock serializes choosing, appending to and closing files across all instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Aras.Net;
using Aras.Utils;
using Aras.VisualBasic.CompilerServices;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class Logger : ILogger
    {
        /// <summary>
        /// Static, so every Logger instance in the process shares it; without it two requests could
        /// append to, or close, the same file at once.
        /// </summary>
        private static readonly object LogFileLockObject = new object();
        private const string SearchLogFilePatternFormat = "????-??-??-??-??-??-??-{0}.xml";
        /// <summary>
        /// The timestamp leads with fixed-width fields down to hundredths of a second, so comparing
        /// names orders files by creation time, which GetLatestsLogFile relies on;
        /// SearchLogFilePatternFormat matches these names.
        /// </summary>
        private const string LogFileNameFormat = "{0:yyyy-MM-dd-HH-mm-ss-ff}-{1}.xml";

        private LoggerSettings _settings;
        private string _name;
        /// <summary>
        /// True only between a successful DebugLogSetup and DebugLogEndUp; debuglog clears it while
        /// writing and sets it again only after the write succeeds.
        /// </summary>
        private bool _isReadyToLog;
        private FileInfo _logFile;
        /// <summary>
        /// Set by session_abandon and not reset by the code here; it makes DebugLogEndUp close the
        /// file even when no size limit is set.
        /// </summary>
        private bool _sessionAbandoned;

        private readonly IInnovatorApplication applicationII;
        private readonly IInnovatorContext contextII;
        private readonly IFileSystem fileSystem;
        private readonly ILogonUserInfo logonUserInfo;
        private readonly IServerEnvironment serverEnvironment;

        public bool IsCpuPerformanceLoggingEnabled { get; private set; }
        public bool IsEnabled => _settings != null && _settings.IsEnabled;

        public int StartSoapTicks { get; set; }
        /// <summary>
        /// LogLastTicks and LogLastCpu hold the readings of the previous event and are the baseline
        /// for the next event's dt and cpu attributes.
        /// </summary>
        public int LogLastTicks { get; set; }
        public double LogLastCpu { get; set; }
        public double StartSoapCpu { get; set; } = -1.0;

        public Logger(
            IInnovatorApplication applicationII,
            IInnovatorContext contextII,
            IFileSystem fileSystem,
            ILogonUserInfo logonUserInfo,
            IServerEnvironment serverEnvironment)
        {
            _isReadyToLog = false;
            // Baselines start at construction, so the first event's dt and cpu measure time since
            // this logger was created.
            StartSoapTicks = Environment.TickCount;
            LogLastTicks = StartSoapTicks;
            StartSoapCpu = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds;
            LogLastCpu = StartSoapCpu;

            this.applicationII = applicationII;
            this.contextII = contextII;
            this.fileSystem = fileSystem;
            this.logonUserInfo = logonUserInfo;
            this.serverEnvironment = serverEnvironment;
        }

        public void debuglog(string reason, object msg)
        {
            // Events are dropped silently before setup, after DebugLogEndUp, or after a write
            // threw, because the flag then stays false.
            if (!_isReadyToLog)
            {
                return;
            }

            var tickCount = Environment.TickCount;
            var lastTicks = LogLastTicks;
            // -1 marks an unmeasured CPU reading; a negative value leaves the cpu attribute out.
            var currentCpu = -1.0;
            if (IsCpuPerformanceLoggingEnabled)
            {
                currentCpu = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds;
            }
            var lastCpuUsage = LogLastCpu;
            // The baseline moves before the write, so the next event's interval starts here even
            // if this write fails.
            LogLastTicks = tickCount;
            LogLastCpu = currentCpu;

            XmlDocument xmlDocument = BaseXml.CreateNewXMLDocument();
            XmlHelper.LoadXml(xmlDocument, "<event/>");
            XmlElement eventXmlElement = xmlDocument.DocumentElement;
            eventXmlElement.SetAttribute("time", DateTime.Now.ToString("u", DateTimeFormatInfo.InvariantInfo));
            eventXmlElement.SetAttribute("reason", reason);
            eventXmlElement.SetAttribute("TickCount", Conversions.ToString(tickCount));
            eventXmlElement.SetAttribute("dt", TickDiff(tickCount, lastTicks).ToString(CultureInfo.InvariantCulture));
            if (currentCpu >= 0.0)
            {
                // CPU seconds for the whole process, not just this request; for example readings
                // 12.5 then 12.75 give cpu 0.25.
                eventXmlElement.SetAttribute("cpu", (currentCpu - lastCpuUsage).ToString(CultureInfo.InvariantCulture));
            }

            string message = string.Empty;
            XmlNode xmlMessage = null;
            // A null msg is logged as the text NULL; an XmlNode is written in full after the event
            // element instead of a message attribute; anything else goes through ToString.
            if (msg == null)
            {
                message = "NULL";
            }
            else
            {
                xmlMessage = msg as XmlNode;
                if (xmlMessage == null)
                {
                    message = msg.ToString();
                }
            }

            if (xmlMessage == null)
            {
                eventXmlElement.SetAttribute("message", message);
            }

            lock (LogFileLockObject)
            {
                // Clearing the flag under the lock makes a nested debuglog call on this instance
                // return early; if the write throws, the flag stays false and later events are
                // dropped until setup runs again.
                _isReadyToLog = false;
                // reset
                using (var writer = new StreamWriter(_logFile.FullName, true))
                {
                    writer.Write(eventXmlElement.OuterXml);
                    writer.Write(Environment.NewLine);

                    if (xmlMessage != null)
                    {
                        // With IsPretty the node is indented one character per level; otherwise
                        // its OuterXml is written on one line.
                        if (_settings.IsPretty)
                        {
                            XmlTextWriter xmlWriter = new XmlTextWriter(writer);
                            xmlWriter.Formatting = Formatting.Indented;
                            xmlWriter.Indentation = 1;
                            xmlMessage.WriteTo(xmlWriter);
                            writer.Write(Environment.NewLine);
                        }
                        else
                        {
                            writer.Write(xmlMessage.OuterXml);
                            writer.Write(Environment.NewLine);
                        }
                    }

                    // set ready to log
                    _isReadyToLog = true;
                }
            }
        }

        /// <summary>
        /// Picks the newest log file for this name, or starts a new one when none exists or the
        /// newest is over the limit or closed; disabled settings or an empty location leave the
        /// logger inactive.
        /// </summary>
        public void DebugLogSetup(string name, LoggerSettings settings)
        {
            // Returning here skips setting the ready flag, so later events are dropped.
            if (!settings.IsEnabled)
            {
                return;
            }

            if (string.IsNullOrEmpty(settings.Location))
            {
                return;
            }

            _name = name;
            _settings = settings;
            IsCpuPerformanceLoggingEnabled = settings.IsCpuPerformanceLoggingEnabled;

            lock (LogFileLockObject)
            {
                var logFile = GetLatestsLogFile();
                // A file whose last line is the closing tag was ended by DebugLogEndUp and is
                // never appended to again; this reads the whole file to find that line.
                if (logFile == null || IsLogFileReachLimit(logFile) || File.ReadLines(logFile.FullName).LastOrDefault() == "</LOGFILE>")
                {
                    // CreateLogFile only builds the path; the file itself is created below.
                    logFile = CreateLogFile();
                }

                // We do the creation of file in the lock, because we can change file name only here.
                // So there will not be situation there the file will be changed after the check and the initial content will not writen.
                if (!logFile.Exists)
                {
                    // write initial content and close stream, to check
                    using (var writer = new StreamWriter(logFile.FullName, true))
                    {
                        writer.Write("<LOGFILE>");
                        writer.Write(Environment.NewLine);
                    }

                    // Refresh so the FileInfo kept in _logFile reports the new file as existing.
                    logFile.Refresh();
                }

                _logFile = logFile;
                _isReadyToLog = true;
            }
        }

        public void DebugLogEndUp()
        {
            if (!_isReadyToLog)
            {
                return;
            }

            // A Limit of zero or less, as with the default of -1, turns the size check off; the
            // file then stays open for appending unless the session was abandoned.
            bool logFileLimitEabled = _settings.Limit > 0;
            if (!_sessionAbandoned && !logFileLimitEabled)
            {
                return;
            }

            lock (LogFileLockObject)
            {
                // Once closed, the file ends with the root end tag, so the next setup starts a new
                // file rather than appending after it.
                bool closeNode = logFileLimitEabled && IsLogFileReachLimit(_logFile);
                // Either condition appends the closing tag; the ready flag is cleared in both
                // branches, so debuglog does nothing until DebugLogSetup runs again.
                if (_sessionAbandoned || closeNode)
                {
                    using (var writer = new StreamWriter(_logFile.FullName, true))
                    {
                        writer.Write("</LOGFILE>");
                        writer.Write(Environment.NewLine);
                    }
                }

                _isReadyToLog = false;
            }
        }

        public bool debuglogp()
        {
            // Callers test this before building event data, as LogMessage and DebugLogUserInfo do.
            return _isReadyToLog;
        }

        public void session_abandon()
        {
            if (_sessionAbandoned)
            {
                return;
            }

            _sessionAbandoned = true;
        }

        public void Log(string fileName, string msg)
        {
            // An empty message is rejected as well as null, both with ArgumentNullException.
            if (string.IsNullOrEmpty(msg))
            {
                throw new ArgumentNullException(nameof(msg));
            }

            var mappedFileName = serverEnvironment.ServerMapFileName(fileName);
            try
            {
                // Open writers are cached in application state under the mapped path and shared by
                // every request; the application lock serializes lookup, creation and writing.
                applicationII.Lock();
                StreamWriter ofile = (StreamWriter)(applicationII[mappedFileName]);
                if (ofile == null)
                {
                    ofile = new StreamWriter(mappedFileName, true);
                    applicationII[mappedFileName] = ofile;
                }
                ofile.Write(msg);

                // Adds a line break only when msg lacks a trailing one, so each message ends with
                // a line break.
                if (!msg.EndsWith(Environment.NewLine, StringComparison.Ordinal))
                {
                    ofile.Write(Environment.NewLine);
                }
            }
            finally
            {
                applicationII.Unlock();
            }
        }

        public void LogMessage(XmlDocument inDom, XmlDocument outDom)
        {
            if (inDom == null)
            {
                throw new ArgumentNullException(nameof(inDom));
            }

            if (outDom == null)
            {
                throw new ArgumentNullException(nameof(outDom));
            }

            // The first message element anywhere in the request, in document order, supplies the
            // text; without one the event reads no message.
            var msg = inDom.SelectSingleNode("//message");
            var message = "no message";
            if (msg != null)
            {
                message = msg.InnerText;
            }

            // The response tells whether the event was written: ok when the log is open, otherwise
            // debug log not open.
            if (debuglogp())
            {
                debuglog("LogMessage", message);
                Soap.MakeResponseMessage(outDom, "ok", this.contextII.GetContextVariable("SOAPACTION"));
            }
            else
            {
                Soap.MakeResponseMessage(outDom, "debug log not open", contextII.GetContextVariable("SOAPACTION"));
            }
        }

        /// <summary>
        /// Returns null when the folder is missing or holds no matching file, which makes
        /// DebugLogSetup create a new one.
        /// </summary>
        private FileInfo GetLatestsLogFile()
        {
            var searchPattern = string.Format(CultureInfo.InvariantCulture, SearchLogFilePatternFormat, _name);
            var dirInfo = new DirectoryInfo(_settings.Location);
            if (!dirInfo.Exists)
            {
                return null;
            }

            // Keeps the name that sorts last case-insensitively, which is the newest given the
            // timestamp prefix; the null seed compares below any name, so the first file always
            // replaces it.
            return dirInfo.EnumerateFiles(searchPattern, SearchOption.TopDirectoryOnly)
                .Aggregate((FileInfo)null, (a, f) => string.Compare(a?.Name, f?.Name, StringComparison.OrdinalIgnoreCase) <= 0 ? f : a);
        }

        private bool IsLogFileReachLimit(FileInfo file)
        {
            // Refresh because the cached Length would not include events appended since the
            // FileInfo was read.
            file.Refresh();

            // Integer division makes Limit count 2 KiB units: with Limit 5, a 10240-byte file
            // gives 10 then 5 and has reached it, while 10239 bytes gives 9 then 4 and has not.
            return (file.Length / 1024 / 2) >= this._settings.Limit;
        }

        private FileInfo CreateLogFile()
        {
            // Local time, formatted with invariant culture so names keep the same shape on any
            // server locale.
            var now = DateTime.Now;
            var fileName = string.Format(CultureInfo.InvariantCulture, LogFileNameFormat, now, _name);

            return new FileInfo(System.IO.Path.Combine(_settings.Location, fileName));
        }

        internal static int TickDiff(int endTicks, int startTicks)
        {
            int tickDiff = 0;
            unchecked
            {
                // Unchecked arithmetic wraps when the subtraction leaves the int range, for example
                // end negative after the counter wrapped and start near int.MaxValue.
                tickDiff = endTicks - startTicks;
            }
            // A negative difference gets int.MaxValue added: end 100 and start 200 give -100, then
            // 2147483547; the checked addition cannot overflow because tickDiff is negative here.
            if (tickDiff < 0)
            {
                checked
                {
                    tickDiff += int.MaxValue;
                }
            }
            return tickDiff;
        }

        public void WriteLog(string logFile, string text)
        {
            // The file name is validated before it is joined to the temp folder path and given a
            // .log extension.
            FilePathValidation.ValidateFileName(logFile);
            logFile = Path.Combine(serverEnvironment.GetTempFolderPath(), logFile + ".log");
            // Each entry is a blank line, the invariant-culture time, the DATABASE context value
            // and a colon, then the text on its own line.
            var value = string.Format(CultureInfo.InvariantCulture, "{0}{1} {2} :{3}{4}{5}",
                Environment.NewLine, DateTime.Now.ToString(CultureInfo.InvariantCulture), contextII.GetContextVariable("DATABASE"),
                Environment.NewLine, text, Environment.NewLine);
            fileSystem.SaveTextData(logFile, value, true);
        }

        public void WriteDebug(string debugFile, string text)
        {
            FilePathValidation.ValidateFileName(debugFile);
            var finalDebugFile = Path.Combine(serverEnvironment.GetTempFolderPath(), debugFile + ".log");
            // Same entry layout as WriteLog, but without the database name.
            var finalValue = string.Format(CultureInfo.InvariantCulture, "{0}{1} :{2}{3}{4}",
                Environment.NewLine, DateTime.Now.ToString(CultureInfo.InvariantCulture),
                Environment.NewLine, text, Environment.NewLine);
            fileSystem.SaveTextData(finalDebugFile, finalValue, true);
        }

        /// <summary>
        /// Formats message, source and stack trace of the exception and, if present, of its direct
        /// inner exception only; deeper inner exceptions are not included.
        /// </summary>
        internal static string FormatIomeException(Exception e, string methodName, string methodType)
        {
            String innerString = string.Empty;
            if (e.InnerException != null)
            {
                innerString = Environment.NewLine + Environment.NewLine + Environment.NewLine + "Inner Exception in server-side method "
                    + methodName + " (Type is " + methodType + ") :" + Environment.NewLine + e.InnerException.Message
                    + Environment.NewLine + Environment.NewLine + "Source :" + Environment.NewLine + Environment.NewLine
                    + e.InnerException.Source + Environment.NewLine + Environment.NewLine + "Stack Trace :" + Environment.NewLine
                    + Environment.NewLine + e.InnerException.StackTrace;
            }
            return "Exception in server-side method " + methodName + " (Type is " + methodType + ") :"
                + Environment.NewLine + e.Message + Environment.NewLine + Environment.NewLine + "Source :"
                + Environment.NewLine + Environment.NewLine + e.Source + Environment.NewLine + Environment.NewLine
                + "Stack Trace :" + Environment.NewLine + Environment.NewLine + e.StackTrace + innerString;
        }

        public void DebugLogUserInfo()
        {
            if (debuglogp())
            {
                this.debuglog("GetUserID", logonUserInfo.ArasUserId);
                this.debuglog("GetLoginName", logonUserInfo.ArasUser);
                this.debuglog("GetUserIPAddr", contextII.ClientIPAddress);
                this.debuglog("DatabaseName", this.contextII.GetContextVariable("DATABASE"));
                this.debuglog("arasSESSID", this.contextII.Session.ArasSessionId);
                this.debuglog("ExecutingAssembly",
                    System.Reflection.Assembly.GetExecutingAssembly().GetName().FullName);
                this.debuglog("MachineName", serverEnvironment.ServerMashineName());
                // Each listed server variable becomes an event whose reason is the variable name.
                foreach (string variable in new string[] { "LOCAL_ADDR", "APPL_MD_PATH", "PATH_TRANSLATED",
                    "HTTP_HOST", "URL", "SERVER_NAME", "SERVER_PORT", "SERVER_PORT_SECURE", "SERVER_PROTOCOL", "SERVER_SOFTWARE",
                    "HTTP_USER_AGENT", "AUTH_TYPE", "AUTH_USER", "LOGON_USER", "REMOTE_USER" })
                {
                    this.debuglog(variable, contextII.ServerVariables[variable]);
                }
            }
        }
    }
}
