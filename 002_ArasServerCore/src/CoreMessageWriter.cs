/*
 * Writes diagnostic text for the server. Log appends to a file at a mapped server path through a
 * StreamWriter that is kept in application state and reused. WriteLog and WriteDebug append
 * time-stamped blocks to .log files in the temp folder. LogMessage sends the request's message
 * text to the debug logger and fills the response with an "ok" SOAP reply. Application state stays
 * locked only while a writer is looked up or created; each writer is then locked on its own while
 * it writes.
 */
using System;
using System.IO;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.SoapActions;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core;

internal class CoreMessageWriter : ICoreMessageWriter
{
    private readonly IInnovatorApplicationState _applicationII;
    private readonly IInnovatorContext _contextII;
    private readonly IFileSystem _fileSystem;
    private readonly IServerEnvironment _serverEnvironment;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly ISoapActionNameTransformer _soapActionNameTransformer;

    public CoreMessageWriter(
        IInnovatorApplicationState applicationII,
        IInnovatorContext contextII,
        IFileSystem fileSystem,
        IServerEnvironment serverEnvironment,
        ILoggerFactory loggerFactory,
        ISoapActionNameTransformer soapActionNameTransformer)
    {
        _applicationII = applicationII;
        _contextII = contextII;
        _fileSystem = fileSystem;
        _serverEnvironment = serverEnvironment;
        // A fixed category, so every message from LogMessage goes under the same logger name.
        _logger = loggerFactory.CreateLogger("Aras.Server.Core.LogMessage");
        _soapActionNameTransformer = soapActionNameTransformer;
    }

    public void Log(string fileName, string msg)
    {
        // Empty text is rejected as well as null, both with ArgumentNullException.
        if (string.IsNullOrEmpty(msg))
        {
            throw new ArgumentNullException(nameof(msg));
        }

        var path = _serverEnvironment.ServerMapFileName(fileName);
        // The lock stops two callers from each creating a writer for the same path. The writer
        // stays in application state for later calls.
        _applicationII.Lock();
        StreamWriter writer;
        try
        {
            // The direct cast throws if something other than a StreamWriter is stored under this
            // path.
            writer = (StreamWriter)_applicationII[path];
            if (writer == null)
            {
                // The true argument opens the file in append mode, so existing content is kept.
                writer = new StreamWriter(path, true);
                _applicationII[path] = writer;
            }
        }
        finally
        {
            _applicationII.Unlock();
        }

        // Locking the writer itself serializes writes to one file without holding the application
        // lock.
        lock (writer)
        {
            writer.Write(msg);
            // A newline is added only when missing: "done" gets one, while text that already ends
            // in Environment.NewLine is written as it is.
            if (!msg.EndsWith(Environment.NewLine, StringComparison.Ordinal))
            {
                writer.Write(Environment.NewLine);
            }

            writer.Flush();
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

        XmlNode n = inDom.SelectSingleNode("//message");
        // A request without a message element logs "no message" instead of failing.
        string msg = n == null ? "no message" : n.InnerText;
        _logger.LogDebug(msg);
        Soap.MakeResponseMessage(outDom, "ok", _contextII.GetDecodedHeader("SOAPACTION"),
            _soapActionNameTransformer);
    }

    public void WriteLog(string logFile, string text)
    {
        // For example, "a/b" is rejected because '/' is an invalid file name character.
        ThrowIfNotFileName(logFile);
        // ".log" is appended, so "trace" writes trace.log in the temp folder.
        var path = Path.Join(_serverEnvironment.GetTempFolderPath(), logFile + ".log");
        // DateTime.Now gives local server time, formatted with the invariant culture.
        var data = FormattableString.Invariant($@"
{DateTime.Now} {_contextII.GetDecodedHeader("DATABASE")} :
{text}
");
        _fileSystem.SaveTextData(path, data, true);
    }

    public void WriteDebug(string debugFile, string text)
    {
        ThrowIfNotFileName(debugFile);
        var path = Path.Join(_serverEnvironment.GetTempFolderPath(), debugFile + ".log");
        var data = FormattableString.Invariant($@"
{DateTime.Now} :
{text}
");
        _fileSystem.SaveTextData(path, data, true);
    }

    private static void ThrowIfNotFileName(string fileName)
    {
        // Fails for a null or empty name, or one that contains any character the platform forbids
        // in file names.
        if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) > -1)
        {
            throw new ArgumentOutOfRangeException(nameof(fileName), fileName, "File name not valid");
        }
    }
}
