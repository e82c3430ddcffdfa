/*
 * Runs a generic report whose XSLT processor is a shell script in a temporary folder. The script
 * floods both redirected output streams before writing its result file. The server configuration
 * names the script as xslt_processor, and the environment's other members give the folder. Main
 * runs on a task bounded to 30 seconds, so a run that blocks on unread output fails the wait
 * instead of hanging the test.
 */
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.Core;

public class RunReportTests
{
    [Fact]
    public void AReportRenderedByAnExternalProcessorThatWritesMuchOutputCompletes()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The processor writes 1 MB to each redirected stream, then "ok" (UTF-16) to the file after -o.
            var processor = Path.Combine(folder, "processor.sh");
            // Each head writes 1 000 000 zero bytes, to standard output and then to standard
            // error; "$4" is the script's fourth argument.
            File.WriteAllText(processor, "#!/bin/sh\nhead -c 1000000 /dev/zero\nhead -c 1000000 /dev/zero >&2\nprintf 'o\\000k\\000' > \"$4\"\n");
            // The script needs the owner's execute bit to be started as a process, and setting it
            // needs Unix file modes.
            File.SetUnixFileMode(processor, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // The report's stylesheet is escaped, so it is carried as the text of xsl_stylesheet.
            var report = "<Item type='Report'><type>generic</type><method>M1</method><xsl_stylesheet>"
                + "&lt;xsl:stylesheet xmlns:xsl='http://www.w3.org/1999/XSL/Transform' version='1.0'/&gt;</xsl_stylesheet></Item>";
            // The id module answers "R1". The evaluator's CacheMethod getter gives a cache that
            // answers null, and its other calls return a "none" element of the third argument's
            // document.
            IInternalMethod runReport = new RunReport(
                null!,
                Fake.Of<IGetItem>((m, a) => { ((XmlDocument)a![1]!).LoadXml("<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body><Result>" + report + "</Result></SOAP-ENV:Body></SOAP-ENV:Envelope>"); return null; }),
                Fake.Of<IGuidModule>((m, a) => "R1"),
                Errors,
                NullLogger<RunReport>.Instance,
                Fake.Of<IMethodEvaluator>((m, a) => m.Name == "get_CacheMethod" ? Fake.Of<ICacheMethod>((_, _) => null) : ((XmlDocument)a![2]!).CreateElement("none")),
                Fake.Of<IServerEnvironment>((m, a) => m.Name == "get_ServerConfig" ? Fake.Of<IInnovatorServerConfig>((_, p) => (string)p![0]! == "xslt_processor" ? processor : p[1]) : folder));
            var inDom = new XmlDocument();
            inDom.LoadXml("<Item><report_name>Big</report_name></Item>");
            var outDom = new XmlDocument();

            // Running on a task lets the test stop waiting after the timeout.
            var run = Task.Run(() => runReport.Main(inDom, outDom, null!));

            // Failing this wait means the report did not finish within 30 seconds.
            Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
            // The report's result text is expected to be the "ok" written by the script.
            Assert.Equal("ok", Soap.GetResultNodeFromResponse(outDom)!.InnerText);
        }
        finally
        {
            // Removes the temporary folder and everything in it, even after a failed assertion.
            Directory.Delete(folder, true);
        }
    }
}
