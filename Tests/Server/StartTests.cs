/*
 * Starts the whole server in memory with WebApplicationFactory and checks how it answers a SOAP
 * request and what it logs while starting. Answer builds an ApplyItem get for Part, lets the
 * caller add headers once the client exists, and returns the raw response text; other test classes
 * reuse it. LogRecorder is added as a logging provider, so entries from every category land in one
 * shared list.
 */
using System.Net.Http;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Aras.Tests.Server;

[Collection("Server configuration file")]
public class StartTests
{
    /// <summary>
    /// The started server's answer to a SOAP request for parts, with the headers that addHeaders
    /// adds once the server has started.
    /// </summary>
    internal static async Task<string> Answer(Func<HttpRequestMessage, Task> addHeaders)
    {
        // Each call starts and disposes its own server; creating the client is what starts it.
        using var factory = new WebApplicationFactory<Program>();
        using var client = factory.CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, "/Server/InnovatorServer.aspx")
        {
            Content = new StringContent("<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body>"
                + "<ApplyItem><Item type='Part' action='get'/></ApplyItem></SOAP-ENV:Body></SOAP-ENV:Envelope>", Encoding.UTF8, "text/xml"),
        };
        request.Headers.Add("SOAPACTION", "ApplyItem");
        // Headers are added after the server has started, so a delegate can use services that
        // start with it.
        await addHeaders(request);
        // The body is returned whatever the status code, so SOAP faults come back as text.
        return await (await client.SendAsync(request)).Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task TheStartedServerAnswersASoapRequestWithTheRefusalOfItsLicenceCheck()
    {
        string answer = await Answer(request =>
        {
            request.Headers.Add("DATABASE", "InnovatorSolutions");
            return Task.CompletedTask;
        });

        // Opening the database checks the licence; the configuration holds no key.
        Assert.Contains("<faultstring><![CDATA[The Database is not available:Missing lic_key directive", answer);
    }

    /// <summary>
    /// Keeps what is logged, as "category level: message".
    /// </summary>
    private sealed class LogRecorder(List<string> entries, string category = "") : ILoggerProvider, ILogger
    {
        public List<string> Entries => entries;
        /// <summary>
        /// Every logger writes to the same list and keeps its own category for the entry prefix.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => new LogRecorder(entries, categoryName);
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Loggers of several categories may write at once, so each add locks on the shared
            // list.
            lock (entries)
            {
                entries.Add($"{category} {logLevel}: {formatter(state, exception)}");
            }
        }

        public void Dispose() { }
    }

    [Fact]
    public void TheStartedServerStartsTheAgentServiceOnceWhereItsLicenceCheckRefusesIt()
    {
        var log = new LogRecorder(new List<string>());
        // The provider is added before the client is created, so entries logged during start are
        // kept.
        using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host.ConfigureLogging(logging => logging.AddProvider(log)));
        using var client = factory.CreateClient();

        // Entries from the AgentService category begin with that name and a space, which this
        // prefix matches.
        var agentService = log.Entries.Where(entry => entry.StartsWith("AgentService ")).ToList();
        // Exactly one entry shows that the agent service start was attempted once and refused.
        Assert.Single(agentService);
        Assert.Contains("Error: The agent service was not started: ", agentService[0]);
        Assert.Contains("lic_key", agentService[0]);
    }
}
