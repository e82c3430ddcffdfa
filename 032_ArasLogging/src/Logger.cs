using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Aras.Logging
{
    /// <summary>
    /// Per-request debug logger that appends &lt;event&gt; elements to a shared, size-limited
    /// "&lt;LOGFILE&gt;" XML file in the folder the settings name.
    /// </summary>
    public class Logger : ILogger
    {
        /// <summary>
        /// Static, so every logger in the process serializes on it when choosing, creating or
        /// appending to a log file.
        /// </summary>
        private static readonly object LogFileLockObject = new object();
        /// <summary>
        /// Matches names produced by LogFileNameFormat for one logger name.
        /// </summary>
        private const string SearchLogFilePatternFormat = "????-??-??-??-??-??-??-{0}.xml";
        /// <summary>
        /// Zero-padded, year-first timestamp, so ordinal name order is also creation order.
        /// </summary>
        private const string LogFileNameFormat = "{0:yyyy-MM-dd-HH-mm-ss-ff}-{1}.xml";

        private LoggerSettings _settings;
        private string _name;
        private FileInfo _logFile;
        private int _lastTicks;
        private double _lastCpu;

        public bool IsReadyToLog { get; private set; }

        public Logger()
        {
            _lastTicks = Environment.TickCount;
            _lastCpu = Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds;
        }

        /// <summary>
        /// Writes one &lt;event&gt; element with time, reason, tick delta and optional CPU delta,
        /// then the message; does nothing until DebugLogSetup succeeded or when the reason is
        /// not in the reasons filter.
        /// </summary>
        public void debuglog(string reason, object msg)
        {
            if (!IsReadyToLog)
            {
                return;
            }

            if (_settings.ReasonsFilter != null && !_settings.ReasonsFilter.Contains(reason))
            {
                return;
            }

            var tickCount = Environment.TickCount;
            var lastTicks = _lastTicks;
            // Stays -1 when CPU logging is off, which leaves out the "cpu" attribute.
            var currentCpu = -1.0;
            if (_settings.IsCpuPerformanceLoggingEnabled)
            {
                currentCpu = Process.GetCurrentProcess().TotalProcessorTime.TotalSeconds;
            }
            var lastCpu = _lastCpu;
            // "dt" and "cpu" measure the time since the previous event.
            _lastTicks = tickCount;
            _lastCpu = currentCpu;

            var xmlDocument = new XmlDocument();
            XmlElement eventXmlElement = xmlDocument.CreateElement("event");
            eventXmlElement.SetAttribute("time", DateTime.Now.ToString("u", DateTimeFormatInfo.InvariantInfo));
            eventXmlElement.SetAttribute("reason", reason);
            eventXmlElement.SetAttribute("TickCount", tickCount.ToString(CultureInfo.InvariantCulture));
            eventXmlElement.SetAttribute("dt", TickDiff(tickCount, lastTicks).ToString(CultureInfo.InvariantCulture));
            if (currentCpu >= 0.0)
            {
                eventXmlElement.SetAttribute("cpu", (currentCpu - lastCpu).ToString(CultureInfo.InvariantCulture));
            }

            // An XmlNode message is written as markup after the event line instead of as an
            // escaped "message" attribute.
            var xmlMessage = msg as XmlNode;
            if (xmlMessage == null)
            {
                eventXmlElement.SetAttribute("message", msg == null ? "NULL" : msg.ToString());
            }

            lock (LogFileLockObject)
            {
                // Cleared while writing so a reentrant call returns instead of nesting output.
                IsReadyToLog = false;
                using (var writer = new StreamWriter(_logFile.FullName, true))
                {
                    writer.Write(eventXmlElement.OuterXml);
                    writer.Write(Environment.NewLine);

                    if (xmlMessage != null)
                    {
                        // Pretty output indents by one character per level.
                        if (_settings.IsPretty)
                        {
                            var xmlWriter = new XmlTextWriter(writer);
                            xmlWriter.Formatting = Formatting.Indented;
                            xmlWriter.Indentation = 1;
                            xmlMessage.WriteTo(xmlWriter);
                            xmlWriter.Flush();
                        }
                        else
                        {
                            writer.Write(xmlMessage.OuterXml);
                        }
                        writer.Write(Environment.NewLine);
                    }
                }
                IsReadyToLog = true;
            }
        }

        /// <summary>
        /// Picks the newest log file for this name, or starts a new one when none exists or the
        /// newest is over the limit; disabled settings or an empty location leave the logger
        /// inactive.
        /// </summary>
        public void DebugLogSetup(string name, LoggerSettings settings)
        {
            if (!settings.IsEnabled || string.IsNullOrEmpty(settings.Location))
            {
                return;
            }

            _name = name;
            _settings = settings;

            lock (LogFileLockObject)
            {
                var logFile = GetLatestLogFile();
                if (logFile == null || IsLogFileReachLimit(logFile))
                {
                    logFile = CreateLogFile();
                }

                // The file is created inside the lock, so its header is written before any event.
                if (!logFile.Exists)
                {
                    using (var writer = new StreamWriter(logFile.FullName, true))
                    {
                        writer.Write("<LOGFILE>");
                        writer.Write(Environment.NewLine);
                    }

                    logFile.Refresh();
                }

                _logFile = logFile;
                IsReadyToLog = true;
            }
        }

        private FileInfo GetLatestLogFile()
        {
            var dirInfo = new DirectoryInfo(_settings.Location);
            if (!dirInfo.Exists)
            {
                return null;
            }

            var searchPattern = string.Format(CultureInfo.InvariantCulture, SearchLogFilePatternFormat, _name);
            // The name that sorts last is the newest timestamp.
            return dirInfo.EnumerateFiles(searchPattern, SearchOption.TopDirectoryOnly)
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .LastOrDefault();
        }

        /// <summary>
        /// Limit is compared against half the size in KB.
        /// </summary>
        private bool IsLogFileReachLimit(FileInfo file)
        {
            file.Refresh();
            return (file.Length / 1024 / 2) >= _settings.Limit;
        }

        private FileInfo CreateLogFile()
        {
            var fileName = string.Format(CultureInfo.InvariantCulture, LogFileNameFormat, DateTime.Now, _name);
            return new FileInfo(Path.Combine(_settings.Location, fileName));
        }

        /// <summary>
        /// Millisecond difference between two Environment.TickCount readings, corrected for the
        /// counter wrapping past int.MaxValue.
        /// </summary>
        private static int TickDiff(int endTicks, int startTicks)
        {
            var tickDiff = unchecked(endTicks - startTicks);
            return tickDiff < 0 ? unchecked(tickDiff + int.MaxValue) : tickDiff;
        }
    }
}
