// Stand-in for the vault server, the program that keeps the content of the server's File items.
// As the IOM calls it (Item.attachPhysicalFile, then apply; ServerConnectionBase.GetFileStream), it
// takes a form with the request's AML (XMLData) and one file per File id, stores the files in its
// folder and hands the AML to the server's VaultApplyItem / VaultApplyAml actions with a vault
// token; it answers with the server's response, and drops the stored files when the server
// answers with a fault. A GET with a fileId serves the stored file back.
using System.Net;
using System.Xml;
using Aras.Utils;

namespace Stubs.Vault;

internal static class VaultServerStandIn
{
    // The headers of the client that the server logs the user on with.
    private static readonly string[] PassedHeaders = { "DATABASE", "AUTHUSER", "AUTHPASSWORD", "AUTHUSERTOKEN", "Authorization", "LOCALE", "TIMEZONE_NAME" };

    /// <summary>
    /// The vault at url (its port and path), keeping files in folder and applying their items on
    /// the server at serverUrl.
    /// </summary>
    internal static WebApplication Create(Uri url, string folder, string serverUrl)
    {
        Directory.CreateDirectory(folder);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, url.Port));
        builder.Services.AddHttpClient();
        var app = builder.Build();

        app.MapPost(url.AbsolutePath, async (HttpContext http, IHttpClientFactory clients) =>
        {
            var form = await http.Request.ReadFormAsync();
            var stored = new List<string>();
            foreach (var file in form.Files)
            {
                string path = Path.Combine(folder, Path.GetFileName(file.Name));
                using (var target = File.Create(path))
                {
                    await file.CopyToAsync(target);
                }

                stored.Add(path);
            }

            var aml = new XmlDocument { XmlResolver = null };
            aml.LoadXml(form["XMLData"].ToString());
            string action = string.Equals(http.Request.Headers["SOAPACTION"], "ApplyAML", StringComparison.OrdinalIgnoreCase) ? "VaultApplyAml" : "VaultApplyItem";
            using var request = new HttpRequestMessage(HttpMethod.Post, serverUrl)
            {
                Content = new StringContent("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\"><SOAP-ENV:Body><"
                    + action + ">" + aml.DocumentElement.OuterXml + "</" + action + "></SOAP-ENV:Body></SOAP-ENV:Envelope>", System.Text.Encoding.UTF8, "text/xml"),
            };
            request.Headers.TryAddWithoutValidation("SOAPACTION", action);
            request.Headers.TryAddWithoutValidation("VAULTTOKEN", VaultServerTokenGenerator.GenerateToken());
            foreach (string name in PassedHeaders.Where(name => http.Request.Headers.ContainsKey(name)))
            {
                request.Headers.TryAddWithoutValidation(name, http.Request.Headers[name].ToString());
            }

            using var response = await clients.CreateClient().SendAsync(request);
            string answer = await response.Content.ReadAsStringAsync();
            var answerDom = new XmlDocument { XmlResolver = null };
            answerDom.LoadXml(answer);
            if (answerDom.SelectSingleNode("//*[local-name()='Fault']") != null)
            {
                stored.ForEach(File.Delete);
            }

            http.Response.ContentType = "text/xml; charset=utf-8";
            await http.Response.WriteAsync(answer);
        });

        app.MapGet(url.AbsolutePath, (string fileId, string? fileName) =>
        {
            string path = Path.Combine(folder, Path.GetFileName(fileId));
            return File.Exists(path)
                ? Results.File(Path.GetFullPath(path), "application/octet-stream", fileName)
                : Results.NotFound();
        });

        return app;
    }
}
