/*
 * Turns HTML from a conversion task into a published file in the vault. Convert consumes a
 * license, rewrites each matched image source to a file fetched into a Content folder under the
 * task's temp folder, and writes the HTML there. It then uploads a PDF, the bare HTML, or a zip of
 * the whole Content folder. When no vault or license manager is supplied, the first Convert call
 * builds one from the context's connection and later calls reuse it; Dispose releases the vault
 * manager.
 */
using Aras.ConversionFramework.Converter;
using Aras.IOM;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace Aras.MPP.Publishing
{
    public sealed class HtmlPublishingConverter : IConverter, IDisposable
    {
        private readonly HtmlPublishingConfiguration _configuration;
        /// <summary>
        /// Matches img tags whose first attribute is src and captures the quoted value lazily; for
        /// &lt;img src='../a.png' alt='x'&gt; group 1 is ../a.png.
        /// </summary>
        private static readonly Regex ImageLinkRegex = new Regex(@"<\s*img\s*src=['""](.+?)['""].*?>", RegexOptions.Compiled);
        private IVaultManager _vaultManager;
        private ILicenseManager _licenseManager;
        /// <summary>
        /// Reads the ConverterSettings/HtmlPublishingConfiguration section and leaves both managers
        /// null so Convert builds them from the context.
        /// </summary>
        public HtmlPublishingConverter()
            : this(
                null,
                GetConfigurationSection<HtmlPublishingConfiguration>("ConverterSettings/HtmlPublishingConfiguration"),
                null)
        {
        }

        public HtmlPublishingConverter(IVaultManager vaultManager,
            HtmlPublishingConfiguration configuration,
            ILicenseManager licenseManager)
        {
            _vaultManager = vaultManager;
            _configuration = configuration;
            _licenseManager = licenseManager;
        }

        public void Dispose()
        {
            if (_vaultManager != null)
            {
                // Setting the field to null makes a second Dispose call do nothing.
                _vaultManager.Dispose();
                _vaultManager = null;
            }
        }

        public IList<FileConversionResult> Convert(ConversionContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (_licenseManager == null)
            {
                // Built from the context connection on the first call and reused by later calls on
                // this instance.
                _licenseManager = new LicenseManager(IomFactory.CreateInnovator(context.Connection));
            }

            // Consume license
            _licenseManager.ConsumeLicense("Aras.PublishingService");

            // Parse configuration
            var baseResourceUrls = _configuration.BaseUrls?.OfType<BaseUrlElement>().Select(element => element.Url).ToList() ?? new List<string>();

            // Parse params
            var userData = UserData.FromJson(context.ConversionTask.UserData);

            string workingDirectory = context.ConversionTempFolder;
          
            // Init vault manager
            if (_vaultManager == null)
                _vaultManager = new VaultManager(context.Connection, Path.Combine(workingDirectory, "Vault"));

            // Init resource manager
            string baseDirectory = Path.Combine(workingDirectory, "Content");
            // Building the manager also creates Content\Resource, so that folder exists before any
            // download or zip step.
            var resourceManager = new ResourceManager(baseDirectory, baseResourceUrls, _vaultManager);

            // Extract external resources
            bool hasExternalContent = false;
            // Any failure to resolve a link throws out of Replace and ends the whole conversion
            // before anything is written.
            var htmlContent = ImageLinkRegex.Replace(userData.Content, match =>
            {
                // Any matched tag sets this flag, even one served from the resource cache, so
                // non-PDF output becomes a zip.
                hasExternalContent = true;

                // extract values
                var link = match.Groups[1].Value;
                // Repeated identical links come from the manager's cache, so each file is fetched
                // once.
                var filename = resourceManager.GetRelativePath(link);

                // replace and return
                return ReplaceGroup(match, match.Groups[1], filename);
            });
            
            // Generate content html-file
            string outputFilenameComponent = RemoveInvalidFilenameChars(userData.FileName);
            // The HTML sits directly in Content, so rewritten paths such as Resource\x.png resolve
            // from it.
            string htmlFileName = Path.Combine(baseDirectory, outputFilenameComponent + ".html");
            File.WriteAllText(htmlFileName, htmlContent);

            // Publish content

                // Publish pdf file
                if (userData.OutputFormat.Equals("pdf", StringComparison.OrdinalIgnoreCase))
                {
                    var converter = new Prince(_configuration.ConvertionTool.Path);
                    converter.SetHTML(true);
                    // Setting the file root to Content lets the relative resource paths in the
                    // HTML resolve.
                    converter.SetFileRoot(baseDirectory);
                    // This consumes the converter feature and passes on the key text read from its
                    // license data.
                    converter.SetLicensekey(_licenseManager.GetLicenseData("Aras.HTMLtoPDFConverter"));

                    // convert
                    string outputPdfFileName = Path.Combine(htmlFileName, workingDirectory,
                        outputFilenameComponent + ".pdf");
                    converter.Convert(htmlFileName, outputPdfFileName, null);

                    // upload to vault
                    return UploadResultToVault(_vaultManager, outputPdfFileName);
                }

                // Upload html file
                if (!hasExternalContent)
                {
                    // upload result file
                    return UploadResultToVault(_vaultManager, htmlFileName);
                }

                // Upload zip file
                var zipFileName = Path.Combine(workingDirectory, outputFilenameComponent + ".zip");
                // The zip is written beside Content rather than inside it and holds the HTML plus
                // the Resource folder; CreateFromDirectory throws if that zip already exists.
                ZipFile.CreateFromDirectory(baseDirectory, zipFileName);
                return UploadResultToVault(_vaultManager, zipFileName);

        }

        private static string RemoveInvalidFilenameChars(string fileName)
        {
            // Strips every invalid character in turn; on Windows "Q1/Q2: Plan" becomes "Q1Q2
            // Plan".
            return Path.GetInvalidFileNameChars().Aggregate(fileName, (str, chr) => str.Replace(new string(chr, 1), ""));
        }

        private static T GetConfigurationSection<T>(string sectionName)
            where T : System.Configuration.ConfigurationSection
        {
            var converterConfiguration = ConversionConfigurationManager.GetInstance().GetConverterConfiguration();
            // A section of another type causes an InvalidCastException at this cast.
            return (T)converterConfiguration.GetSection(sectionName);
        }

        private static IList<FileConversionResult> UploadResultToVault(IVaultManager vaultManager, string resultFileName)
        {
            // Uploads the single file and reports the string paired with each uploaded entry as a
            // successful result.
            return vaultManager
                .UploadFiles(new List<FileInfo> { new FileInfo(resultFileName) })
                .Select(fileInfo => new FileConversionResult(fileInfo.Value, "success"))
                .ToList();
        }

        private static string ReplaceGroup(Match match, Group group, string value)
        {
            // This is the group's offset inside the match text; for "<img src='a.png'>" the index
            // is 10, so the text becomes "<img src='" + value + "'>".
            var index = group.Index - match.Index;
            return string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}",
                match.Value.Substring(0, index), value, match.Value.Substring(index + group.Length));
        }
    }
}
