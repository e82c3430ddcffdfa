/*
 * Reads server configuration: the database list as XML and per-database connection configs, OAuth
 * server URLs, cache, license, update-check, SMTP, reporting services and identity-list settings,
 * plus the raw XML, config file paths and creation time.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using Aras.OAuth.Model;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ConfigSections;
using Aras.Server.Core.Configuration.ConfigSections;

namespace Aras.Server.Core
{
    internal interface IInnovatorServerConfig
    {
        string GetDBListAsXml();
        DbConnectionConfig[] GetDbConnectionConfigs();
        IEnumerable<OAuthServerUrl> GetOAuthServerUrls();

        CacheConfig GetCacheSettings();
        Collection<string> GetConfigFilePathList();
        string GetCreationTime();
        /// <summary>
        /// Picks one connection config by database id, where GetDbConnectionConfigs returns an
        /// array.
        /// </summary>
        DbConnectionConfig GetDbConnectionConfig(string dbId);
        XmlDocument GetXmlConfig();
        object GetOperatingParameter(string parameterName, object defaultValue);

        string GetLicenseInnovatorVersion();
        long GetInstanceUniqueKey();
        LicenseConfig GetLicenseConfig();

        UpdateCheckConfig GetUpdateCheckConfig();
        SmtpServerConfig GetSmtpServerConfig();
        ReportingServicesConfig GetReportingServicesConfig();

        IdentityListManagementConfig GetIdentityListManagementConfig();
    }
}
