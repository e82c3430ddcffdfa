using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Aras.ConversionFramework.Converter;
using Aras.ConversionFramework.Models;
using Aras.IOM;
using Aras.MPP.Publishing;
using Xunit;

namespace Aras.Tests.Publishing;

public class HtmlPublishingTests
{
    private sealed class FolderVault : IVaultManager
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("vault").FullName;
        public readonly List<string> Uploaded = new List<string>();

        public IDictionary<string, FileInfo> DownloadFiles(IList<string> fileIds)
        {
            return fileIds.ToDictionary(id => id, id =>
            {
                string path = Path.Combine(Folder, id + ".png");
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
                return "FILE" + Uploaded.Count;
            });
        }

        public void Dispose()
        {
        }
    }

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
        taskItem.setProperty("user_data", "{\"content\":\"<p>Manual</p><img src='vault:///?fileId=IMG1'>\",\"filename\":\"manual\",\"outputFormat\":\"html\"}");
        string workFolder = Directory.CreateTempSubdirectory("publish").FullName;

        IList<FileConversionResult> results = new HtmlPublishingConverter(vault, new HtmlPublishingConfiguration(), licenses)
            .Convert(new ConversionContext(connection, new ConversionTask { Item = taskItem }, workFolder));

        Assert.Equal(new[] { "Aras.PublishingService" }, licenses.Consumed);
        FileConversionResult result = Assert.Single(results);
        Assert.Equal("FILE1", result.FileId);
        using ZipArchive zip = ZipFile.OpenRead(Assert.Single(vault.Uploaded));
        string html = new StreamReader(zip.GetEntry("manual.html").Open()).ReadToEnd();
        Assert.Contains("<img src='Resource" + Path.DirectorySeparatorChar + "IMG1.png'>", html);
        Assert.NotNull(zip.Entries.SingleOrDefault(e => e.FullName.Replace('\\', '/') == "Resource/IMG1.png"));
    }
}
