using System.Net.Http;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Aras.Tests.Server;

[Collection("Server configuration file")]
public class StartTests
{
    [Fact]
    public async Task TheStartedServerAnswersASoapRequestWithTheRefusalOfItsLicenceCheck()
    {
        using var factory = new WebApplicationFactory<Program>();
        using var client = factory.CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, "/Server/InnovatorServer.aspx")
        {
            Content = new StringContent("<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body>"
                + "<ApplyItem><Item type='Part' action='get'/></ApplyItem></SOAP-ENV:Body></SOAP-ENV:Envelope>", Encoding.UTF8, "text/xml"),
        };
        request.Headers.Add("SOAPACTION", "ApplyItem");
        request.Headers.Add("DATABASE", "InnovatorSolutions");

        string answer = await (await client.SendAsync(request)).Content.ReadAsStringAsync();

        // Opening the database checks the licence; the configuration holds no key.
        Assert.Contains("<faultstring><![CDATA[The Database is not available:Missing lic_key directive", answer);
    }
}
