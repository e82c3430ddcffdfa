/*
 * Starts the real server on Kestrel at a free port and runs the conversion example against it. The
 * test expects the example to log on and then fail on the licence check. ActionRecorder is added
 * as a startup filter, so its middleware runs before the rest of the pipeline and records the
 * SOAPACTION header of every request. The collection attribute places this class in a shared xUnit
 * collection, so it does not run in parallel with other classes in that collection.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Stubs.Vault;
using Xunit;

namespace Aras.Tests.Conversion;

[Collection("Server configuration file")]
public class ConversionExampleTests
{
    /// <summary>
    /// Keeps the SOAP action of each request that reaches the server.
    /// </summary>
    private sealed class ActionRecorder(List<string> actions) : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            // Records the header and then always passes the request on, so recording never changes
            // the response.
            app.Use((context, nextMiddleware) =>
            {
                actions.Add(context.Request.Headers["SOAPACTION"].ToString());
                return nextMiddleware(context);
            });
            next(app);
        };
    }

    [Fact]
    public void TheExampleLogsOnToTheStartedServerAndStopsWithItsLicenceRefusal()
    {
        var actions = new List<string>();
        // Port 0 lets the system pick a free port. The bound address is then read back from the
        // server's address feature.
        using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host.UseSetting("Server:Port", "0")
            .ConfigureServices(services => services.AddSingleton<IStartupFilter>(new ActionRecorder(actions))));
        factory.UseKestrel();
        factory.StartServer();
        string address = factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
        string task = Path.Combine(Directory.CreateTempSubdirectory("task").FullName, "task.xml");
        File.WriteAllText(task, "<Item type='ConversionTask' id='TASK1'><rule_id>RULE1</rule_id><user_data>{}</user_data></Item>");

        var refused = Assert.ThrowsAny<Exception>(() =>
            ConversionExample.Run(task, address + "/Server/InnovatorServer.aspx", "InnovatorSolutions", "admin", "admin"));

        Assert.Contains("Missing lic_key directive", refused.Message);
        // Exactly one request reached the server, so the example stopped right after logging on.
        Assert.Equal(new[] { "ValidateUser" }, actions);
    }
}
