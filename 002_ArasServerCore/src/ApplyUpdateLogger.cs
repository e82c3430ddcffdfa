/*
 * Formats apply_update progress messages and passes them to the core logger under two log names.
 * One log holds whole request and response XML, the other short status lines. Each message starts
 * with the update name, and lines about a single iteration add it through one helper.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// Writes the apply_update logs into the server's temp folder: the full request and response of
    /// each update into one log, the brief lines of its course into another.
    /// </summary>
    internal class ApplyUpdateLogger : IApplyUpdateLogger
    {
        /// <summary>
        /// The two names keep the full XML dumps out of the brief status lines.
        /// </summary>
        private const string FullLogName = "ApplyUpdateFull";
        private const string BriefLogName = "ApplyUpdate";

        private readonly ICoreLogger _coreLogger;

        public ApplyUpdateLogger(ICoreLogger coreLogger)
        {
            _coreLogger = coreLogger;
        }

        public void WriteInDomFullLog(XmlDocument inDom, string updateName)
        {
            // The header line is followed by the whole document as OuterXml, e.g. "U1
            // request:\r\n<AML>...".
            _coreLogger.WriteLog(FullLogName, updateName + " request:\r\n" + inDom.OuterXml);
        }

        public void WriteOutDomFullLog(XmlDocument outDom, string updateName)
        {
            _coreLogger.WriteLog(FullLogName, updateName + " response:\r\n" + outDom.OuterXml);
        }

        public void WriteStartIterationsBriefLog(string updateName, string[] iterations)
        {
            // With iterations {"1","2"} this writes "U1: started, iterations 1, 2".
            _coreLogger.WriteLog(BriefLogName, updateName + ": started, iterations " + string.Join(", ", iterations));
        }

        public void WriteSuccessIterationBriefLog(string updateName, string iteration)
        {
            // With iteration "3" this writes "U1: applied, iteration 3"; with null or empty it
            // writes just "U1: applied".
            _coreLogger.WriteLog(BriefLogName, updateName + ": applied" + OfIteration(iteration));
        }

        public void WriteSuccessBriefLog(string updateName)
        {
            _coreLogger.WriteLog(BriefLogName, updateName + ": applied");
        }

        public void WriteSkipBriefLog(string updateName, string iteration)
        {
            _coreLogger.WriteLog(BriefLogName, updateName + ": skipped, already applied" + OfIteration(iteration));
        }

        public void WriteFailureBriefLog(string updateName, string iteration)
        {
            _coreLogger.WriteLog(BriefLogName, updateName + ": failed" + OfIteration(iteration));
        }

        /// <summary>
        /// The message comes first in the parameters, yet the written line begins with the update
        /// name.
        /// </summary>
        public void WriteErrorLog(string message, string updateName)
        {
            _coreLogger.WriteLog(BriefLogName, updateName + ": " + message);
        }

        /// <summary>
        /// An update without iterations runs once, with no iteration.
        /// </summary>
        private static string OfIteration(string iteration)
        {
            // Null and empty both give an empty suffix.
            return string.IsNullOrEmpty(iteration) ? string.Empty : ", iteration " + iteration;
        }
    }
}
