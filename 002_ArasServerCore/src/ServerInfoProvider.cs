/*
 * Gathers the server's assembly version, framework license key and available language codes into
 * an immutable ServerInfo, and writes that as a small XML string. ServerInfoProvider validates the
 * framework license before it reads the license config. XmlServerInfoSerializer then writes the
 * three values as child elements of one root.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Aras.Server.Core
{
    internal class ServerInfo
    {
        internal ServerInfo(string version, string frameworkLicense, IEnumerable<string> languageCodes)
        {
            this.Version = version;
            this.FrameworkLicense = frameworkLicense;
            this.LanguageCodes = languageCodes;
        }

        internal string Version { get; }

        internal string FrameworkLicense { get; }

        internal IEnumerable<string> LanguageCodes { get; }
    }

    internal class ServerInfoProvider : IServerInfoProvider
    {
        private readonly IFrameworkLicense _frameworkLicenseValidator;
        private readonly IServerEnvironment _serverEnvironment;
        private readonly ICacheI18NHelper _cacheI18NHelper;

        public ServerInfoProvider(IFrameworkLicense frameworkLicenseValidator, IServerEnvironment serverEnvironment, ICacheI18NHelper cacheI18NHelper)
        {
            _frameworkLicenseValidator = frameworkLicenseValidator;
            _serverEnvironment = serverEnvironment;
            _cacheI18NHelper = cacheI18NHelper;
        }

        public ServerInfo GetServerInfo()
        {
            // Version of the assembly this code runs from, in four-part major.minor.build.revision
            // form.
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Validation runs before the key is read, so anything it throws ends the call before a
            // ServerInfo is built.
            _frameworkLicenseValidator.Validate();
            var licenseInfo = _serverEnvironment.ServerConfig.GetLicenseConfig();

            // GetLanguagesList is called now, but the Select projection runs only when the
            // sequence is enumerated, for example by string.Join in Serialize.
            var languageCodes = _cacheI18NHelper
                .GetLanguagesList()
                .Select(languageInfo => languageInfo.Code);

            return new ServerInfo(version, licenseInfo.Key, languageCodes);
        }
    }

    internal class XmlServerInfoSerializer : IServerInfoSerializer
    {
        public string Serialize(ServerInfo serverInfo)
        {
            var res = new XElement("ServerInfo");
            var version = new XElement("Version", serverInfo.Version);
            var frameworkLicense = new XElement("FrameworkLicense", serverInfo.FrameworkLicense);
            // Codes are joined with commas and no spaces, so 'en' and 'de' become 'en,de'.
            var languageCodes = new XElement("LanguageCodes", string.Join(",", serverInfo.LanguageCodes));
            res.Add(version);
            res.Add(frameworkLicense);
            res.Add(languageCodes);
            // XElement.ToString gives indented XML without a declaration.
            return res.ToString();
        }
    }
}
