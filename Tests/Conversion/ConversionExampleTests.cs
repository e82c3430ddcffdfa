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
    [Fact]
    public void TheExampleRunsATaskAgainstTheStartedServerAndMeetsItsLicenceRefusal()
    {
        using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host.UseSetting("Server:Port", "0"));
        factory.UseKestrel();
        factory.StartServer();
        string address = factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();
        string task = Path.Combine(Directory.CreateTempSubdirectory("task").FullName, "task.xml");
        File.WriteAllText(task, "<Item type='ConversionTask' id='TASK1'><rule_id>RULE1</rule_id><user_data>{}</user_data></Item>");

        var refused = Assert.ThrowsAny<Exception>(() =>
            ConversionExample.Run(task, address + "/Server/InnovatorServer.aspx", "InnovatorSolutions", "admin", "admin"));

        Assert.Contains("Missing lic_key directive", refused.Message);
    }
}
