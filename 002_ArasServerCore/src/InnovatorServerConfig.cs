// InnovatorServerConfig Class. Holds Innovator Server's confiquration parameters

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using Aras.Server.Core.Configuration.ConfigSections;
using Aras.Server.Core.ConfigSections;
using Aras.VisualBasic.CompilerServices;

namespace Aras.Server.Core
{
    /// <summary>
    /// The Innovator Server Configuration class. The class reads parameters
    /// from the innovatorserverconfig.xml file that should be located in the
    /// server path
    /// </summary>
    public class InnovatorServerConfig : Aras.Web.Configuration.ServerConfig, Aras.Server.Core.IInnovatorServerConfig
    {
        /// <summary>
        /// Holds one entry per qualifying DB-Connection element, in document order. After parsing
        /// it is an empty array rather than null when there are none.
        /// </summary>
        private DbConnectionConfig[] _allDbConnections;
        private IEnumerable<OAuthServerUrl> _oauthServerUrls;
        /// <summary>
        /// Maps each operating parameter key to its value, which is stored as a string, int or long
        /// depending on its type attribute.
        /// </summary>
        private Hashtable _operatingParameters;
        private SmtpServerConfig _smtpServerConfig;
        private Aras.Server.Core.ConfigSections.UpdateCheckConfig _pUpdateCheckConfig;
        private XmlDocument _xmlConfig;
        private CacheConfig _cacheConfig;
        private LicenseConfig _licConfig;
        private ReportingServicesConfig _reportingServicesConfig;
        private IdentityListManagementConfig _identityListManagementConfig;
        /// <summary>
        /// Holds the executing assembly's major version followed by ".0". For example, assembly
        /// version 5.2.1 gives "5.0".
        /// </summary>
        private string _licenseInnovatorVersion;

        /// <summary>
        /// Uses the default basic and main configuration file names. CreateNewInstance depends on
        /// this parameterless form.
        /// </summary>
        protected InnovatorServerConfig() : this("innovator.xml", "InnovatorServerConfig.xml") { }

        protected InnovatorServerConfig(string basicConfigFileName, string configFileName) : base(basicConfigFileName, configFileName) { }

        /// <summary>
        /// Factory delegate handed to the base GetServerConfig. It ignores its parameters and
        /// always builds a new instance with the default file names.
        /// </summary>
        private static Aras.Web.Configuration.ServerConfig CreateNewInstance(
            object[] @params)
        {
            return new InnovatorServerConfig();
        }

        /// <summary> Returns a Server Config object </summary>
        /// <remarks>
        /// Obsolete since 12.0 SP1. InnovatorServerConfigXml configuration section is obsolete, use either Innovator.xml section or appsetting file.
        /// </remarks>
        [Obsolete("Obsolete since 12.0 SP1. Use CallContext.ServerEnvironment.ServerConfig", false)]
        public static Aras.Server.Core.InnovatorServerConfig GetServerConfig()
        {
            // The base method is given the cache key "CachedServerConfig" and the factory.
            // Instances made through the factory are of this type, which is why the cast is made.
            return (Aras.Server.Core.InnovatorServerConfig) Aras.Web.Configuration.ServerConfig.GetServerConfig("CachedServerConfig", new Aras.Web.Configuration.ServerConfig.CreateNewInstanceRT(CreateNewInstance));
        }

        /// <summary>
        /// Throws on a null document before any section is parsed, and keeps the document for
        /// GetXmlConfig. Each following step reads the same document and writes only its own field,
        /// so their order does not change what is stored.
        /// </summary>
        protected override void ParseXmlConfig(XmlDocument xmlConfig)
        {
            _xmlConfig = xmlConfig ?? throw new ArgumentNullException(nameof(xmlConfig));
            
            ParseLicense(xmlConfig);
            ParseDatabaseConnections(xmlConfig);
            ParseOAuthServerDiscovery(xmlConfig);
            ParseOperatingParameters(xmlConfig);
            ParseSmtpSettings(xmlConfig);
            ParseUpdateCheck(xmlConfig);
            ParseCache(xmlConfig);
            ParseReportingServicesConfig(xmlConfig);
            ParseIdentityListManagementConfig(xmlConfig);
        }

        private void ParseReportingServicesConfig(XmlDocument xmlConfig)
        {
            _reportingServicesConfig = new ReportingServicesConfig(xmlConfig);
        }

        private void ParseCache(XmlNode xmlConfig)
        {
            _cacheConfig = new CacheConfig(xmlConfig);
        }

        private void ParseUpdateCheck(XmlNode xmlConfig)
        {
            // SelectSingleNode returns null when there is no UpdateCheck element under Innovator,
            // and that null is passed on unchanged.
            _pUpdateCheckConfig = new Aras.Server.Core.ConfigSections.UpdateCheckConfig(xmlConfig.SelectSingleNode("/Innovator/UpdateCheck"));
        }

        private void ParseLicense(XmlNode xmlConfig)
        {
            _licConfig = new LicenseConfig(xmlConfig);

            // read major version of current server
            Version innovatorVersion = Assembly.GetExecutingAssembly().GetName().Version;
            _licenseInnovatorVersion = innovatorVersion.Major.ToString(CultureInfo.InvariantCulture) + ".0";
        }

        private void ParseDatabaseConnections(XmlNode xmlConfig)
        {
            // Only DB-Connection children of the Innovator root that carry an id or a database
            // attribute are taken; other DB-Connection elements are ignored.
            XmlNodeList nodes = xmlConfig.SelectNodes("/Innovator/DB-Connection[@id or @database]");
            int nodeCount = nodes.Count;
            if (nodeCount < 1)
            {
                // An empty array instead of null lets GetDBListAsXml and GetDbConnectionConfig
                // read Length without a null check.
                _allDbConnections = Array.Empty<DbConnectionConfig>();
                return;
            }
            _allDbConnections = new DbConnectionConfig[nodeCount];
            for (int index = 0; index < nodeCount; ++index)
            {
                _allDbConnections[index] = DbConnectionConfig.Create((XmlElement)nodes[index]);
            }
        }

        private void ParseOAuthServerDiscovery(XmlNode xmlConfig)
        {
            XmlNodeList nodes = xmlConfig.SelectNodes("/Innovator/OAuthServerDiscovery/Urls/Url");
            int nodeCount = nodes.Count;
            var oauthServerUrls = new OAuthServerUrl[nodeCount];
            for (int index = 0; index < nodeCount; ++index)
            {
                var node = (XmlElement)nodes[index];
                // HasAttribute separates an absent attribute (null) from an empty one (""),
                // because GetAttribute returns an empty string for both. With no Url elements the
                // result is an empty array.
                var url = node.HasAttribute("value") ? node.GetAttribute("value") : null;
                var onOriginPattern = node.HasAttribute("onOriginPattern") ? node.GetAttribute("onOriginPattern") : null;
                oauthServerUrls[index] = new OAuthServerUrl(url, onOriginPattern);
            }
            _oauthServerUrls = oauthServerUrls;
        }

        private void ParseSmtpSettings(XmlNode xmlConfig)
        {
            _smtpServerConfig = new SmtpServerConfig(xmlConfig.SelectSingleNode("/Innovator/Mail"));
        }

        private void ParseOperatingParameters(XmlNode xmlConfig)
        {
            // The table is rebuilt on every parse, so parameters removed from the file do not
            // survive a reparse.
            _operatingParameters = new Hashtable();
            foreach (XmlElement opParamsNode in xmlConfig.SelectNodes("/Innovator/operating_parameter"))
            {
                // A missing key or value attribute yields an empty string, not null, so such an
                // element is stored under the key "".
                string name = opParamsNode.GetAttribute("key");
                string type = opParamsNode.GetAttribute("type");
                object value = opParamsNode.GetAttribute("value");
                // The type comparison is ordinal and case-sensitive: "int" converts to an integer
                // and "lng" to a long. Any other type, including "INT" or a missing type, keeps
                // the raw string.
                if (string.Equals(type, "int", StringComparison.Ordinal))
                {
                    value = Conversions.ToInteger(value);
                }
                else if (string.Equals(type, "lng", StringComparison.Ordinal))
                {
                    value = Conversions.ToLong(value);
                }
                
                // Hashtable.Add throws on an existing key, so the old entry is removed first and
                // the later element wins. For example, two elements with key "x" and values "1"
                // then "2" leave "2".
                if(_operatingParameters.Contains(name))
                {
                    _operatingParameters.Remove(name);
                }
                _operatingParameters.Add(name, value);
            }
        }

        private void ParseIdentityListManagementConfig(XmlDocument xmlConfig)
        {
            _identityListManagementConfig = new IdentityListManagementConfig(xmlConfig.SelectSingleNode("/Innovator/IdentityListManagement"));
        }

        #region Public

        /// <summary>
        /// Returns all DB connection secions in the form of xml DBlist
        /// </summary>
        ///  <returns>
        /// 		  This method returns an xml in the message body similar to the one below:
        /// 		  <DBList>
        /// 			  <DB id=”64MB” />
        /// 			  <DB id=”356MB” />
        /// 		  </DBList>
        /// </returns>
        public string GetDBListAsXml()
        {
            // Builds a DBList root with one DB child per stored connection, in configuration order
            // and without removing duplicate ids. With no connections the result is an empty
            // DBList element.
            XmlDocument xmlD = BaseXml.CreateNewXMLDocument();
            xmlD.LoadXml("<DBList/>");
            XmlElement root = xmlD.DocumentElement;
            for (int i = 0; i < _allDbConnections.Length; i++)
            {
                XmlElement dbElement = BaseXml.AppendNewNode(root, "DB");
                dbElement.SetAttribute("id", _allDbConnections[i].Id);
            }
            return xmlD.OuterXml;
        }

        /// <summary>
        /// Gets a requested internal operation parameter from the config
        /// </summary>
        /// <param name="parameterName">Defines the parameter name to be retrieved</param>
        /// <returns>The parameter value is returned in the form of type Object</returns>
        internal object GetOperatingParameter(string parameterName)
        {
            // The Hashtable indexer returns null for a key that is not present.
            return _operatingParameters[parameterName];
        }

        /// <summary>
        /// Gets a requested T parameter from the config
        /// </summary>
        /// <param name="parameterName">Defines the parameter name to be retrieved</param>
        /// <param name="defaultValue">Defines the parameter value to be used if the requested parameter does not exist</param>
        /// <returns>An objject representing the parameter value is returned. You will have to cast it back
        /// to its data type e.g. int, long, bool, string, etc</returns>
        public object GetOperatingParameter(string parameterName, object defaultValue)
        {
            var retVal = GetOperatingParameter(parameterName);
            // The default replaces only a missing key. A parameter present with an empty value is
            // stored as "", not null, so the caller gets "" back rather than the default.
            if (retVal == null)
            {
                retVal = defaultValue;
            }
            return retVal;
        }

        #endregion Public

        #region IInnovatorServerConfig Members

        DbConnectionConfig IInnovatorServerConfig.GetDbConnectionConfig(string dbId)
        {
            // Throws only when the configuration has no connections at all. An id that matches
            // none of them returns null.
            if (_allDbConnections.Length == 0)
            {
                throw new ServerConfigException("No DB-Connection directives in the control file.");
            }
            // The comparison is ordinal and case-sensitive. When several connections share an id,
            // LastOrDefault returns the one that appears last in the file.
            return _allDbConnections.LastOrDefault(c => string.Equals(c.Id, dbId, StringComparison.Ordinal));
        }
        DbConnectionConfig[] IInnovatorServerConfig.GetDbConnectionConfigs()
        {
            // Returns the stored array instance itself, so writing into it changes what
            // GetDbConnectionConfig and GetDBListAsXml see.
            return _allDbConnections;
        }
        Aras.Server.Core.ConfigSections.SmtpServerConfig IInnovatorServerConfig.GetSmtpServerConfig()
        {
            return _smtpServerConfig;
        }
        CacheConfig IInnovatorServerConfig.GetCacheSettings()
        {
            return _cacheConfig;
        }
        Aras.Server.Core.ConfigSections.UpdateCheckConfig IInnovatorServerConfig.GetUpdateCheckConfig()
        {
            return _pUpdateCheckConfig;
        }

        /// <summary>
        /// Returns the document passed to ParseXmlConfig, or null if no parse has run.
        /// </summary>
        public XmlDocument GetXmlConfig()
        {
            return _xmlConfig;
        }

        Collection<string> IInnovatorServerConfig.GetConfigFilePathList()
        {
            return base.ConfigFilePathList;
        }

        string IInnovatorServerConfig.GetLicenseInnovatorVersion()
        {
            return _licenseInnovatorVersion;
        }
        IEnumerable<OAuthServerUrl> IInnovatorServerConfig.GetOAuthServerUrls()
        {
            return _oauthServerUrls;
        }

        LicenseConfig IInnovatorServerConfig.GetLicenseConfig()
        {
            return _licConfig;
        }

        string IInnovatorServerConfig.GetCreationTime()
        {
            return GetCreationTime();
        }

        long IInnovatorServerConfig.GetInstanceUniqueKey()
        {
            // The key is the base creation time expressed in ticks.
            return base.CreationTime.Ticks;
        }

        ReportingServicesConfig IInnovatorServerConfig.GetReportingServicesConfig()
        {
            return _reportingServicesConfig;
        }

        IdentityListManagementConfig IInnovatorServerConfig.GetIdentityListManagementConfig()
        {
            return _identityListManagementConfig;
        }
        #endregion IInnovatorServerConfig Members
    }

    /// <summary>
    /// Holds one discovered OAuth server URL and its origin pattern. Either value is null when its
    /// attribute was absent from the Url element.
    /// </summary>
    internal class OAuthServerUrl
    {
        internal OAuthServerUrl(string value, string onOriginPattern)
        {
            Value = value;
            OnOriginPattern = onOriginPattern;
        }

        internal string Value { get; }

        internal string OnOriginPattern { get; }
    }
}
