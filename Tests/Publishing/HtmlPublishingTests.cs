/*
 * Checks that the HTML publishing converter turns HTML with vault image links into a published
 * file. Plain HTML is uploaded as it is, while HTML with images is zipped with the images under
 * Resource and the links rewritten to point at them. The first two tests use an in-memory vault on
 * a temp folder and a connection that refuses every call. The last runs a small HTTP endpoint that
 * answers as the server does, next to a vault server, and downloads the results again through the
 * real VaultManager.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Aras.ConversionFramework.Converter;
using Aras.ConversionFramework.Models;
using Aras.IOM;
using Aras.MPP.Publishing;
using Aras.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Stubs.Vault;
using Xunit;

namespace Aras.Tests.Publishing;

public class HtmlPublishingTests
{
    /// <summary>
    /// Keeps files in its own temporary folder: downloads are written as text files named after the
    /// id, and uploads are copied in and given the ids FILE1, FILE2 and so on, in upload order
    /// across all calls.
    /// </summary>
    private sealed class FolderVault : IVaultManager
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("vault").FullName;
        public readonly List<string> Uploaded = new List<string>();
        /// <summary>
        /// When set, every file is downloaded under this name, each into a folder of its own.
        /// </summary>
        public string? FileName;

        public IDictionary<string, FileInfo> DownloadFiles(IList<string> fileIds)
        {
            return fileIds.ToDictionary(id => id, id =>
            {
                // Without FileName each download is id.png in the root folder; with it, each id
                // gets its own subfolder, so files with the same name do not overwrite each other.
                string path = FileName == null ? Path.Combine(Folder, id + ".png") : Path.Combine(Directory.CreateDirectory(Path.Combine(Folder, id)).FullName, FileName);
                // The text image followed by the id lets a test tell downloaded files apart.
                File.WriteAllText(path, "image " + id);
                return new FileInfo(path);
            });
        }

        public IDictionary<FileInfo, string> UploadFiles(IList<FileInfo> listOfFileForUpload)
        {
            return listOfFileForUpload.ToDictionary(file => file, file =>
            {
                string copy = Path.Combine(Folder, "uploaded-" + file.Name);
                file.CopyTo(copy);
                Uploaded.Add(copy);
                // The count is read after the Add, so the first upload is FILE1.
                return "FILE" + Uploaded.Count;
            });
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Records every feature name a licence is consumed for and hands back a fixed key.
    /// </summary>
    private sealed class Licenses : ILicenseManager
    {
        public readonly List<string> Consumed = new List<string>();

        public string ConsumeLicense(string featureName)
        {
            Consumed.Add(featureName);
            return "key";
        }

        public string GetLicenseData(string featureName) => string.Empty;
    }

    /// <summary>
    /// Throws on any server action, so a converter that calls the server fails the test; the
    /// operating parameter always falls back to the given default.
    /// </summary>
    private sealed class NoConnection : ServerConnectionBase
    {
        public override void CallAction(string actionName, XmlDocument inDom, XmlDocument outDom) => throw new System.InvalidOperationException();
        public override string getUserID() => "USER1";
        public override string GetDatabaseName() => "db";
        public override object GetOperatingParameter(string name, object defaultvalue) => defaultvalue;
        public override string GetValidateUserXmlResult() => string.Empty;
    }

    [Fact]
    public void HtmlWithVaultImagesIsPublishedAsZipWithTheImagesLinkedLocally()
    {
        var vault = new FolderVault();
        var licenses = new Licenses();
        var connection = new NoConnection();
        Item taskItem = new Innovator(connection).newItem("ConversionTask");
        // user_data is JSON naming the HTML content, the output file's base name and html as the
        // output format, and the img src carries the vault file id IMG1.
        taskItem.setProperty("user_data", "{\"content\":\"<p>Manual</p><img src='vault:///?fileId=IMG1'>\",\"filename\":\"manual\",\"outputFormat\":\"html\"}");
        string workFolder = Directory.CreateTempSubdirectory("publish").FullName;

        IList<FileConversionResult> results = new HtmlPublishingConverter(vault, new HtmlPublishingConfiguration(), licenses)
            .Convert(new ConversionContext(connection, new ConversionTask { Item = taskItem }, workFolder));

        // Exactly one licence is consumed, for the feature named here.
        Assert.Equal(new[] { "Aras.PublishingService" }, licenses.Consumed);
        FileConversionResult result = Assert.Single(results);
        // The zip is the only upload, so it got the id FILE1, and that id is the result's file.
        Assert.Equal("FILE1", result.FileId);
        using ZipArchive zip = ZipFile.OpenRead(Assert.Single(vault.Uploaded));
        string html = new StreamReader(zip.GetEntry("manual.html").Open()).ReadToEnd();
        // The link uses the platform's directory separator, so the expected text is built with it;
        // zip entry names are compared with slashes after backslashes are replaced.
        Assert.Contains("<img src='Resource" + Path.DirectorySeparatorChar + "IMG1.png'>", html);
        Assert.NotNull(zip.Entries.SingleOrDefault(e => e.FullName.Replace('\\', '/') == "Resource/IMG1.png"));
    }

    [Fact]
    public void TwoVaultImagesWithTheSameFileNameAreBothPublished()
    {
        // With FileName set, both images are downloaded as photo.png, each in its own folder.
        var vault = new FolderVault { FileName = "photo.png" };
        var connection = new NoConnection();
        Item taskItem = new Innovator(connection).newItem("ConversionTask");
        taskItem.setProperty("user_data", "{\"content\":\"<img src='vault:///?fileId=IMG1'><img src='vault:///?fileId=IMG2'>\",\"filename\":\"manual\",\"outputFormat\":\"html\"}");
        string workFolder = Directory.CreateTempSubdirectory("publish").FullName;

        new HtmlPublishingConverter(vault, new HtmlPublishingConfiguration(), new Licenses())
            .Convert(new ConversionContext(connection, new ConversionTask { Item = taskItem }, workFolder));

        using ZipArchive zip = ZipFile.OpenRead(Assert.Single(vault.Uploaded));
        string html = new StreamReader(zip.GetEntry("manual.html").Open()).ReadToEnd();
        // At least one link points at Resource and photo.png; both images are then checked through
        // the zip entries.
        Assert.Contains("<img src='Resource" + Path.DirectorySeparatorChar + "photo.png'>", html);
        // Both contents must be under Resource, so the second file did not replace the first;
        // sorting makes the comparison independent of entry order.
        Assert.Equal(new[] { "image IMG1", "image IMG2" }, zip.Entries.Where(e => e.FullName.Replace('\\', '/').StartsWith("Resource/"))
            .Select(e => new StreamReader(e.Open()).ReadToEnd()).OrderBy(text => text));
    }

    /// <summary>
    /// Answers as the server does from its database: the user's default vault (its URL transformed
    /// as given), the items the vault server applied with a valid vault token, and gets of them.
    /// </summary>
    private sealed class VaultedServer : ServerConnectionBase
    {
        /// <summary>
        /// Must be set before any call that asks for the Vault item, since that answer embeds it.
        /// </summary>
        public string VaultUrl;
        /// <summary>
        /// Holds the item XML applied through VaultApplyItem, keyed by item id, for later gets of
        /// that item.
        /// </summary>
        private readonly Dictionary<string, string> _files = new Dictionary<string, string>();

        public override void CallAction(string actionName, XmlDocument inDom, XmlDocument outDom)
        {
            var item = (XmlElement)inDom.SelectSingleNode("//Item");
            string vault = "<Item type='Vault' id='VAULT1'><vault_url>" + VaultUrl + "</vault_url></Item>";
            // VaultApplyItem stores the item and echoes it, and TransformVaultServerURL echoes the
            // item so the URL comes back unchanged. Any other action is answered by item type: the
            // user with default vault VAULT1, that vault with VaultUrl, and otherwise the stored
            // item of that id, which throws KeyNotFoundException for an unknown id.
            string answer = actionName switch
            {
                "VaultApplyItem" => _files[item.GetAttribute("id")] = item.OuterXml,
                "TransformVaultServerURL" => item.OuterXml,
                _ => item.GetAttribute("type") switch
                {
                    "User" => "<Item type='User' id='USER1'><default_vault>VAULT1</default_vault></Item>",
                    "Vault" => vault,
                    _ => _files[item.GetAttribute("id")],
                },
            };
            outDom.LoadXml("<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body><Result>"
                + answer + "</Result></SOAP-ENV:Body></SOAP-ENV:Envelope>");
        }

        public override string getUserID() => "USER1";
        public override string GetDatabaseName() => "db";
        public override string GetValidateUserXmlResult() => string.Empty;
    }

    [Fact]
    public async Task HtmlAndAZipWithAnImageArePublishedIntoTheVaultServerAndDownloadedAgain()
    {
        var server = new VaultedServer();
        await using var serverHttp = WebApplication.CreateBuilder().Build();
        // Port 0 lets the system pick a free port; the real address is read back from Urls after
        // the start.
        serverHttp.Urls.Add("http://127.0.0.1:0");
        serverHttp.MapPost("/Server/InnovatorServer.aspx", async (HttpContext http) =>
        {
            var inDom = new XmlDocument();
            inDom.LoadXml(await new StreamReader(http.Request.Body).ReadToEndAsync());
            var outDom = new XmlDocument();
            // Every request must carry a valid vault token, and the SOAPACTION header picks the
            // action passed to the server class.
            Assert.True(VaultServerTokenGenerator.CheckToken(http.Request.Headers["VAULTTOKEN"]));
            server.CallAction(http.Request.Headers["SOAPACTION"], inDom, outDom);
            await http.Response.WriteAsync(outDom.OuterXml);
        });
        await serverHttp.StartAsync();
        // The vault server also listens on a free port, keeps files in its own temp folder and is
        // given the endpoint's real URL, so it must be created after the endpoint has started.
        await using var vault = VaultServerStandIn.Create(new System.Uri("http://127.0.0.1:0/vault/vaultserver.aspx"),
            Directory.CreateTempSubdirectory("vault").FullName, serverHttp.Urls.Single() + "/Server/InnovatorServer.aspx");
        await vault.StartAsync();
        // The vault's real address is known only after it starts, and it must be set before any
        // vault call.
        server.VaultUrl = vault.Urls.Single() + "/vault/vaultserver.aspx";
        string work = Directory.CreateTempSubdirectory("publish").FullName;
        string image = Path.Combine(work, "plan.png");
        File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
        // Uploads three known bytes through the real VaultManager, so the image can be referenced
        // by its new file id.
        string imageId = new VaultManager(server, Path.Combine(work, "upload")).UploadFiles(new[] { new FileInfo(image) }).Single().Value;

        // Publishes one piece of HTML content under a base name in its own work folder and returns
        // the file id of the single result.
        string Publish(string content, string name)
        {
            Item taskItem = new Innovator(server).newItem("ConversionTask");
            taskItem.setProperty("user_data", "{\"content\":\"" + content + "\",\"filename\":\"" + name + "\",\"outputFormat\":\"html\"}");
            string folder = Path.Combine(work, name);
            return new HtmlPublishingConverter(new VaultManager(server, Path.Combine(folder, "Vault")), new HtmlPublishingConfiguration(), new Licenses())
                .Convert(new ConversionContext(server, new ConversionTask { Item = taskItem }, folder)).Single().FileId;
        }

        string htmlId = Publish("<p>Plan</p>", "plan");
        string zipId = Publish("<p>Plan</p><img src='vault:///?fileId=" + imageId + "'>", "illustrated");

        IDictionary<string, FileInfo> downloaded = new VaultManager(server, Path.Combine(work, "download")).DownloadFiles(new[] { htmlId, zipId });
        // Content without images is uploaded as the HTML itself.
        Assert.Equal("<p>Plan</p>", File.ReadAllText(downloaded[htmlId].FullName));
        using ZipArchive zip = ZipFile.OpenRead(downloaded[zipId].FullName);
        using var png = new MemoryStream();
        // Inside Resource the image keeps its uploaded name plan.png, and its bytes are unchanged.
        zip.Entries.Single(e => e.FullName.Replace('\\', '/') == "Resource/plan.png").Open().CopyTo(png);
        Assert.Equal(new byte[] { 1, 2, 3 }, png.ToArray());
    }
}
