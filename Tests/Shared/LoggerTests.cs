/*
 * Checks the per-session debug log. Setup opens it only when the log is enabled and a folder is
 * given. Entries made before setup, or under a reason outside the filter, never reach the file.
 * Loggers of the same session write into one XML file whose name ends with the session id.
 */
using System.Xml;
using Aras.Logging;
using Xunit;

namespace Aras.Tests.Shared;

public class LoggerTests
{
    [Fact]
    public void DebugLogWritesTheFilteredReasonsIntoOneFileOfTheLogFolder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var settings = new LoggerSettings(true, folder, false, 1000, false, new[] { "GetUserID", "Request" });
            var request = new XmlDocument();
            request.LoadXml("<AML><Item type=\"User\"/></AML>");

            var first = new Logger();
            // Written before setup, so it must be missing from the file.
            first.debuglog("GetUserID", "before setup");
            first.DebugLogSetup("SESSION1", settings);
            first.debuglog("GetUserID", "ADMIN");
            first.debuglog("MachineName", "not in the filter");
            // A second request of the same session appends while the file is under the limit.
            var second = new Logger();
            second.DebugLogSetup("SESSION1", settings);
            second.debuglog("Request", request.DocumentElement);

            // Assert.Single shows that both loggers wrote into the same file.
            var text = File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "*-SESSION1.xml")));
            Assert.StartsWith("<LOGFILE>", text);
            Assert.Contains("reason=\"GetUserID\"", text);
            Assert.Contains("message=\"ADMIN\"", text);
            Assert.DoesNotContain("before setup", text);
            Assert.DoesNotContain("MachineName", text);
            // The element is written as XML text, in the form XmlDocument prints it, with a space
            // before the closing slash.
            Assert.Contains("<AML><Item type=\"User\" /></AML>", text);
        }
        finally
        {
            // Removes the temporary folder and its file even when an assertion fails.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void DebugLogStaysClosedWhenDisabledOrWithoutFolder()
    {
        var logger = new Logger();
        logger.DebugLogSetup("S", new LoggerSettings(false, Path.GetTempPath(), false, -1, false, null));
        Assert.False(logger.IsReadyToLog);
        // Enabled but given an empty folder, the log still stays closed.
        logger.DebugLogSetup("S", new LoggerSettings(true, string.Empty, false, -1, false, null));
        Assert.False(logger.IsReadyToLog);
    }
}
