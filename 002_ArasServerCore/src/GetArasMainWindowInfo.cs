/*
 * Builds the startup data for the main client window in one round trip. The request's query_type
 * is parsed as a combination of QueryTypes flags. Main checks each flag in a fixed order and
 * appends one named element per selected section under the response's Result element. Server
 * access goes through three small interfaces: ICallContextProxy for item queries, identities,
 * licensing and statistics; IMetadataDates for one UNION ALL query of metadata modification dates;
 * and IFavorites for favorites as JSON. The public constructor wires the real implementations. The
 * internal constructor lets substitutes be injected, so Main can run without a server.
 */
using Aras.Net;
using Aras.Server.Security;
using Aras.Server.SSVC;
using Aras.VisualBasic.CompilerServices;
using Aras.Server.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using IPermissions = Aras.Server.Core.Abstractions.Internal.IPermissions;
using IGetItem = Aras.Server.Core.Abstractions.Internal.IGetItem;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Statistics;
using IErrorLookup = Aras.Server.Core.Abstractions.Internal.IErrorLookup;

namespace Aras.Server.Core
{
    internal class GetArasMainWindowInfo : IInternalMethod
    {

        #region Proxy and DataAccess classes

        /// <summary>
        /// Seam for the metadata-dates query, so Main can be given a substitute through the
        /// internal constructor.
        /// </summary>
        internal interface IMetadataDates
        {
            XmlElement SetMetadataDates(XmlDocument outDom, XmlElement resultItemsElement);
        }

        internal class MetadataDates: IMetadataDates
        {
            private readonly IDatabase _database;
            /// <summary>
            /// Holds per-call state: the query and parameters built by GenerateSqlAndParams.
            /// SetMetadataDates resets both before building again.
            /// </summary>
            private InnovatorDBCommandParameterCollection _params;
            private string _sql;

            public MetadataDates(IDatabase database)
            {
                this._database = database;
            }

            /// <summary>
            /// Builds one combined query, runs it, and adds a GetMetadataInfoDates element with one
            /// child per returned row under resultItemsElement. It returns the same
            /// resultItemsElement it was given.
            /// </summary>
            public XmlElement SetMetadataDates(XmlDocument outDom, XmlElement resultItemsElement)
            {
                _sql = string.Empty;
                _params = new InnovatorDBCommandParameterCollection();
                
                // Must run before ExecuteSelectCommand because it fills _sql and _params, which
                // the command then uses.
                GenerateSqlAndParams(_database.InnDatabase);

                InnovatorDataSet dataSet = _database.InnDatabase.ExecuteSelectCommand(_sql, _params);

                var rootElement = outDom.CreateElement("GetMetadataInfoDates");
                resultItemsElement.AppendChild(rootElement);
                ReadMetadataDates(dataSet, outDom, rootElement);

                return resultItemsElement;
            }

            /// <summary>
            /// Concatenates sixteen fragments into one query. Every fragment is followed by UNION
            /// ALL except the last, which passes false so the text does not end in a dangling UNION
            /// ALL. Parameters are added in fragment order. ReadMetadataDates reads each row's date
            /// from column 0 and its tag name from column 1.
            /// </summary>
            private void GenerateSqlAndParams(IInnovatorDatabase innovatorDatabase)
            {
                AppendToMaxModifiedSql(Aras.Server.Core.FormDates.GetMaxModified(innovatorDatabase), Aras.Server.Core.FormDates.GetParams());
                AppendToMaxModifiedSql(Aras.Server.Core.ListDates.GetMaxModified(innovatorDatabase), Aras.Server.Core.ListDates.GetParams());
                AppendToMaxModifiedSql(Aras.Server.Core.ClientMethodsDates.GetMaxModified(innovatorDatabase), Aras.Server.Core.ClientMethodsDates.GetParams());
                AppendToMaxModifiedSql(Aras.Server.Core.ConfigurableUiDates.GetMaxModified(innovatorDatabase), Aras.Server.Core.ConfigurableUiDates.GetParams());
                AppendToMaxModifiedSql(Aras.Server.Core.ConfigurableUiControlsDates.GetMaxModified(innovatorDatabase), Aras.Server.Core.ConfigurableUiControlsDates.GetParams());
                AppendToMaxModifiedSql(Aras.Server.Core.ConfigurableUiCommandDates.GetMaxModified(innovatorDatabase), Aras.Server.Core.ConfigurableUiCommandDates.GetParams());
                AppendToMaxModifiedSql(Aras.Server.Core.ContentTypeByDocumentItemTypeDates.GetMaxModified(innovatorDatabase), Aras.Server.Core.ContentTypeByDocumentItemTypeDates.GetParams());
                AppendToMaxModifiedSql(Aras.Server.Core.ClientMethodDates.GetMaxModified(innovatorDatabase), Aras.Server.Core.ClientMethodDates.GetParams());
                AppendToMaxModifiedSql(Aras.Server.Core.CommandBarSectionDates.GetMaxModified(innovatorDatabase), Aras.Server.Core.CommandBarSectionDates.GetParams());
                AppendToMaxModifiedSql(Aras.Server.Core.IdentityDates.GetMaxModified(innovatorDatabase), Aras.Server.Core.IdentityDates.GetParams());
                AppendToMaxModifiedSql(Aras.Server.Core.LastModifiedSearchModeDate.GetMaxModified(innovatorDatabase), Aras.Server.Core.LastModifiedSearchModeDate.GetParams());
                AppendToMaxModifiedSql(Aras.Server.Core.PresentationConfigurationDates.GetMaxModified(innovatorDatabase), Aras.Server.Core.PresentationConfigurationDates.GetParams());
                AppendToMaxModifiedSql(Aras.Server.Core.RelationshipTypeDates.GetMaxModified(innovatorDatabase), Aras.Server.Core.RelationshipTypeDates.GetParams());
                AppendToMaxModifiedSql(Aras.Server.Core.ItemTypeDates.GetMaxModified(innovatorDatabase), Aras.Server.Core.ItemTypeDates.GetParams());
                AppendToMaxModifiedSql(Aras.Server.Core.LifeCycleStateDates.GetMaxModified(innovatorDatabase), Aras.Server.Core.LifeCycleStateDates.GetParams());
                AppendToMaxModifiedSql(Aras.Server.Core.XClassificationTreeDates.GetMaxModified(innovatorDatabase), Aras.Server.Core.XClassificationTreeDates.GetParams(), false);
            }

            /// <summary>
            /// Pads each fragment with spaces so adjacent pieces do not run together. For fragments
            /// A and B the result is " A  UNION ALL  B ". A null parameter collection adds no
            /// parameters.
            /// </summary>
            private void AppendToMaxModifiedSql(string sql, InnovatorDBCommandParameterCollection paramCollection, bool unionAll = true)
            {
                _sql += " " + sql + " ";
                if (unionAll)
                {
                    _sql += " UNION ALL ";
                }
                if (paramCollection != null)
                {
                    for (int i = 0; i < paramCollection.Count; i++)
                    {
                        _params.Add(paramCollection[i]);
                    }
                }
            }

            /// <summary>
            /// With zero rows the root element stays empty. Otherwise each row becomes an element
            /// named after column 1. A null date in column 0 leaves that element empty instead of
            /// skipping it.
            /// </summary>
            private static void ReadMetadataDates(IInnovatorDataSet dataSet, XmlDocument outDom, XmlElement rootElement)
            {
                if (dataSet.RowsNumber != 0)
                {
                    while (!dataSet.Eof)
                    {
                        DateTime? maxModified = Conversions.ToDate(dataSet[0]);
                        var tagName = dataSet[1]?.ToString();
                        var metadataElement = outDom.CreateElement(tagName);
                        if (maxModified != null)
                        {
                            // Fixed, culture-independent format: four-digit year, month, day, a
                            // literal T, then 24-hour hours, minutes and seconds, with no
                            // separators.
                            metadataElement.InnerText = maxModified.Value.ToString("yyyyMMddTHHmmss",
                                CultureInfo.InvariantCulture);
                        }

                        rootElement.AppendChild(metadataElement);
                        dataSet.MoveNext();
                    }
                }
            }
        }


        /// <summary>
        /// Seam for reading favorites, injectable through the internal constructor.
        /// </summary>
        internal interface IFavorites
        {
            string GetFavoriteItemsJSONByCategory(string favoriteCategory);
        }

        internal class Favorites : IFavorites
        {
            private readonly ICallContextProxy _callContextProxy;

            public Favorites(ICallContextProxy callContextProxy)
            {
               this._callContextProxy = callContextProxy;
            }

            /// <summary>
            /// Returns a compact JSON array of favorites in the given category. For users with the
            /// root or admin identity, the query adds an or-filter: favorites owned by the user's
            /// identity, or linked through FavoriteMustViewBy to any identity in the user's
            /// identity list. Other users send no extra filter. A fault in the get returns "[]".
            /// </summary>
            public string GetFavoriteItemsJSONByCategory(string favoriteCategory)
            {
                string identityListFilter;
                if (_callContextProxy.UserHasRootOrAdminIdentityInternal())
                {
                    XmlDocument identityListDom = new XmlDocument();
                    identityListDom = _callContextProxy.GetIdentityList(identityListDom);
                    // Takes the Result text of the identity list as-is and uses it as the value of
                    // the 'in' condition.
                    string identityIds = identityListDom.SelectSingleNode("//Result").InnerText;
                    identityListFilter = string.Format(CultureInfo.InvariantCulture,
                        "<or>\r\n\t<owned_by_id>{0}</owned_by_id>\r\n\t<Relationships>\r\n\t\t<Item type='FavoriteMustViewBy' action='get'>\r\n\t\t\t<related_id condition='in'>{1}</related_id>\r\n\t\t</Item>\r\n\t</Relationships>\r\n</or>",
                        this._callContextProxy.GetIdentityIdByUserId(), identityIds);
                }
                else
                {
                    identityListFilter = string.Empty;
                }

                var favoriteItemsDom = GetArasMainWindowInfo.CreateAndLoadXmlDocument(string.Format(CultureInfo.InvariantCulture,
                        "<Item type=\"Favorite\" action=\"get\">\r\n\t<category>{0}</category>\r\n\t{1}\r\n</Item>", favoriteCategory, identityListFilter));
                var favoriteItemsDomResult = _callContextProxy.GetItemInternal(favoriteItemsDom);
                if (Aras.Server.Core.Soap.HasAnyFault(favoriteItemsDomResult))
                {
                    return "[]";
                }
                var jArray = new JArray();
                var favoriteItems = Soap.GetResultNodeFromResponse(favoriteItemsDomResult).SelectNodes("./Item");
                foreach (XmlElement favoriteItem in favoriteItems)
                {
                    var favoriteDocument = GetArasMainWindowInfo.CreateAndLoadXmlDocument(favoriteItem.OuterXml);
                    var outDom = new XmlDocument();
                    // Each favorite is turned into JSON by this server method, one favorite at a
                    // time, on its own copy of the item.
                    _callContextProxy.ExecuteMethodByName("Fav_FavoriteItemJsonBuilder", favoriteDocument, outDom);
                    if (!Soap.HasAnyFault(outDom))
                    {
                        try
                        {
                            // A faulted builder result, or output that is not a JSON object, is
                            // dropped. The remaining favorites are still returned.
                            JObject jFavorite = JObject.Parse(Soap.GetResultNodeFromResponse(outDom).InnerXml);
                            jArray.Add(jFavorite);
                        }
                        catch (JsonReaderException)
                        {
                        }
                    }
                }
                return jArray.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        /// <summary>
        /// Narrow wrapper over the server services Main and Favorites use, so both can be tested
        /// with a substitute.
        /// </summary>
        internal interface ICallContextProxy
        {
            bool ExecuteMethodByName(string methodName, XmlDocument inDom, XmlDocument outDom);
            string GetUserId();
            XmlDocument GetItemInternal(XmlDocument inDom);
            XmlDocument GetCheckUpdateInfo(XmlDocument inDom);
            string GetServerVersion();
            string IsLicenseOk();
            string GetIdentityIdByUserId();
            string IsFeatureExpired();
            XmlDocument GetIdentityList(XmlDocument inDom);
            bool UserHasRootOrAdminIdentityInternal();
            XmlElement GetNotNullRequestItem(XmlDocument dom);
            string GetItemProperty(XmlNode node, string elementXPath);
            XmlDocument GetOrCollectStatistics();
        }

        internal class CallContextProxy : ICallContextProxy
        {
            private readonly IErrorLookup _errorLookup;
            private readonly IGetItem _getItem;
            private readonly IIdentityModule _identity;
            private readonly ILogonUserInfo _logonUserInfo;
            private readonly ISsvcLicenseManager _ssvcLicsenseManager;
            private readonly IVersionConfig _versionConfig;
            private readonly IServerInfoProvider _serverInfoProvider;
            private readonly IMethodEvaluator _methodEvaluator;
            private readonly IStatisticsManager _statisticsManager;
            private readonly IPermissions _permissions;

            public CallContextProxy(IErrorLookup errorLookup, IGetItem getItem, IIdentityModule identity,
                ILogonUserInfo logonUserInfo, ISsvcLicenseManager ssvcLicsenseManager, IVersionConfig versionConfig, IServerInfoProvider serverInfoProvider, IMethodEvaluator methodEvaluator, IStatisticsManager statisticsManager, IPermissions permissions)
            {
                this._errorLookup = errorLookup;
                this._getItem = getItem;
                this._identity = identity;
                this._logonUserInfo = logonUserInfo;
                this._ssvcLicsenseManager = ssvcLicsenseManager;
                this._versionConfig = versionConfig;
                this._serverInfoProvider = serverInfoProvider;
                this._methodEvaluator = methodEvaluator;
                this._statisticsManager = statisticsManager;
                this._permissions = permissions;
            }

            public bool ExecuteMethodByName(string methodName, XmlDocument inDom, XmlDocument outDom)
            {
                return _methodEvaluator.ExecuteMethodByName(_errorLookup, inDom, outDom, methodName);
            }

            /// <summary>
            /// Fills the given document in place and returns the same instance.
            /// </summary>
            public XmlDocument GetCheckUpdateInfo(XmlDocument inDom)
            {
                _versionConfig.GetCheckUpdateInfo(inDom);
                return inDom;
            }

            public string GetServerVersion()
            {
                return _serverInfoProvider.GetServerInfo().Version;
            }

            public string GetIdentityIdByUserId()
            {
                return this._identity.GetIdentityIdByUserId(_logonUserInfo.ArasUserId);
            }

            public XmlDocument GetItemInternal(XmlDocument inDom)
            {
                return this._getItem.GetItem(inDom);
            }

            public string GetUserId()
            {
                return _logonUserInfo.ArasUserId;
            }

            /// <summary>
            /// Converts a bool, so the text is "True" or "False".
            /// </summary>
            public string IsLicenseOk()
            {
                return _ssvcLicsenseManager.GetLicenseInfo().IsValid.ToString();
            }

            public string IsFeatureExpired()
            {
                IsFeatureTreeExpired featureExpired = new IsFeatureTreeExpired(_errorLookup);
                // Also a bool converted to "True" or "False", from a new IsFeatureTreeExpired
                // built per call.
                return featureExpired.IsExpired().ToString();
            }

            public XmlDocument GetIdentityList(XmlDocument inDom)
            {
                // Passes null as the first argument and fills inDom in place, returning that same
                // document.
                this._permissions.GetIdentityList(null, inDom);
                return inDom;
            }

            public bool UserHasRootOrAdminIdentityInternal()
            {
                return this._permissions.CurrentSecurityPermissions.UserHasRootOrAdminIdentity();
            }

            public XmlElement GetNotNullRequestItem(XmlDocument dom)
            {
                return Soap.GetNotNullRequestItem(dom, this._errorLookup);
            }

            public string GetItemProperty(XmlNode node, string elementXPath)
            {
                return XmlItem.GetItemProperty(node, elementXPath);
            }

            public XmlDocument GetOrCollectStatistics()
            {
                return _statisticsManager.GetOrCollectStatistics();
            }
        }

        #endregion

        /// <summary>
        /// The three collaborators are fixed at construction. The public constructor gives
        /// Favorites the same proxy that Main uses.
        /// </summary>
        private readonly ICallContextProxy _callContextProxy;
        private readonly IMetadataDates _metadataDatesProxy;
        private readonly IFavorites _favorites;

        /// <summary>
        /// Each bit selects one response section. All is 0x1fffff, the 21 low bits, which matches
        /// the 21 flags from 0x1 to 0x100000, so it selects every section.
        /// </summary>
        [Flags]
        enum QueryTypes
        {
            GetIdentityList = 0x1,
            GetUser = 0x2,
            GetLanguage = 0x4,
            IsFeatureTreeExpired = 0x8,
            GetCheckUpdateInfo = 0x10,
            IsSSVCLicenseOk = 0x20,
            GetMessageCheckInterval = 0x40,
            GetSsvcPreference = 0x80,
            CoreGlobalLayoutPreference = 0x100,
            GetMetadataInfoDates = 0x200,
            GetClientDisplayMode = 0x400,
            GetSearchCountModeExceptions = 0x800,
            GetSearchCountMode = 0x1000,
            GetEsSettings = 0x2000,
            GetFavoriteItemTypes = 0x4000,
            GetFavoriteSearches = 0x8000,
            GetFavoriteItems = 0x10000,
            GetServerVersion = 0x20000,
            GetStatistics = 0x40000,
            GetSearchGridEnabledEditing = 0x80000,
            GetFavoriteGridLayouts = 0x100000,

            All = 0x1fffff
        }

        public GetArasMainWindowInfo(IDatabase database, IErrorLookup errorLookup, IGetItem getItem, IIdentityModule identity,
                ILogonUserInfo logonUserInfo, ISsvcLicenseManager ssvcLicsenseManager, IVersionConfig versionConfig, IServerInfoProvider serverInfoProvider, IMethodEvaluator methodEvaluator, IStatisticsManager statisticsManager, IPermissions permissions)
        {
            this._callContextProxy =
                new CallContextProxy(errorLookup, getItem, identity, logonUserInfo, ssvcLicsenseManager, versionConfig, serverInfoProvider, methodEvaluator, statisticsManager, permissions);
            this._metadataDatesProxy = new MetadataDates(database);
            this._favorites = new Favorites(_callContextProxy);
        }

        /// <summary>
        /// Injection point for substitutes of the three collaborators, without building the real
        /// server services.
        /// </summary>
        internal GetArasMainWindowInfo(ICallContextProxy callContextProxy, IMetadataDates metadataDatesProxy, IFavorites favorites)
        {
            this._callContextProxy = callContextProxy;
            this._metadataDatesProxy = metadataDatesProxy;
            this._favorites = favorites;
        }

        /// <summary>
        /// Reads query_type from the request item and parses it case-insensitively into QueryTypes.
        /// Because the enum has Flags, a comma list such as "GetUser,GetLanguage" parses to 0x6 and
        /// yields GetUserResult then GetLanguageResult. An unknown name makes Enum.Parse throw.
        /// outDom must already hold an Envelope/Body/Result structure, either in the SOAP namespace
        /// or in no namespace. Sections are appended in the order of the if blocks below, not in
        /// flag order.
        /// </summary>
        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var requestItem = _callContextProxy.GetNotNullRequestItem(inDom);
            string queryType = _callContextProxy.GetItemProperty(requestItem, "query_type");
            // A missing or empty query_type is rejected before parsing.
            if (string.IsNullOrEmpty(queryType))
            {
                throw new ArgumentException("Argument 'query_type' should be specified");
            }
            QueryTypes queryTypeEnd = (QueryTypes)Enum.Parse(typeof(QueryTypes), queryType, true);
            XmlElement resultItemsElement = (XmlElement)outDom.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result");

            if ((queryTypeEnd & QueryTypes.GetIdentityList) == QueryTypes.GetIdentityList)
            {
                XmlDocument identityListDom = Net.XmlHelper.CreateXmlDocument();
                identityListDom = _callContextProxy.GetIdentityList(identityListDom);
                AppendElementToResultDocument("GetIdentityListResult", identityListDom, outDom, resultItemsElement);
            }
            if ((queryTypeEnd & QueryTypes.GetUser) == QueryTypes.GetUser)
            {
                // The current user id is concatenated straight into the id attribute. The Alias
                // relationship brings back the related identity's name, is_alias and keyed_name.
                var userDom = CreateAndLoadXmlDocument("<Item type='User' action='get' select='first_name,last_name,login_name,logon_enabled,starting_page,working_directory,picture,keyed_name,default_vault' id='" + _callContextProxy.GetUserId() + "'>\r\n<Relationships>\r\n<Item type='Alias' action='get' select='related_id(name,is_alias,keyed_name)' />\r\n</Relationships>\r\n</Item>");
                var userDomResult = _callContextProxy.GetItemInternal(userDom);
                AppendElementToResultDocument("GetUserResult", userDomResult, outDom, resultItemsElement);
            }
            if ((queryTypeEnd & QueryTypes.GetLanguage) == QueryTypes.GetLanguage)
            {
                var languageDom = CreateAndLoadXmlDocument("<Item type='Language' action='get' select='code,name,suffix,collation,direction,modified_on'/>");
                var languageDomResult = _callContextProxy.GetItemInternal(languageDom);
                AppendElementToResultDocument("GetLanguageResult", languageDomResult, outDom, resultItemsElement);
            }
            // For users without the root or admin identity, this flag is ignored and no
            // IsFeatureTreeExpiredResult element is added.
            if ((queryTypeEnd & QueryTypes.IsFeatureTreeExpired) == QueryTypes.IsFeatureTreeExpired
                && _callContextProxy.UserHasRootOrAdminIdentityInternal())
            {
                var isFeatureTreeExpiredDom = CreateAndLoadXmlDocument("<Result>" + _callContextProxy.IsFeatureExpired() + "</Result>");
                AppendElementToResultDocument("IsFeatureTreeExpiredResult", isFeatureTreeExpiredDom, outDom, resultItemsElement);
            }
            if ((queryTypeEnd & QueryTypes.GetServerVersion) == QueryTypes.GetServerVersion)
            {
                var getServerVersionDom = CreateAndLoadXmlDocument("<Result>" + _callContextProxy.GetServerVersion() + "</Result>");
                AppendElementToResultDocument("GetServerVersionResult", getServerVersionDom, outDom, resultItemsElement);
            }
            if ((queryTypeEnd & QueryTypes.GetCheckUpdateInfo) == QueryTypes.GetCheckUpdateInfo)
            {
                XmlDocument getCheckUpdateInfoDom = Net.XmlHelper.CreateXmlDocument();
                getCheckUpdateInfoDom = _callContextProxy.GetCheckUpdateInfo(getCheckUpdateInfoDom);
                AppendElementToResultDocument("GetCheckUpdateInfoResult", getCheckUpdateInfoDom, outDom, resultItemsElement);
            }
            if ((queryTypeEnd & QueryTypes.GetStatistics) == QueryTypes.GetStatistics)
            {
                var getStatisticsDom = _callContextProxy.GetOrCollectStatistics();
                AppendElementToResultDocument("GetStatisticsResult", getStatisticsDom, outDom, resultItemsElement);
            }
            if ((queryTypeEnd & QueryTypes.IsSSVCLicenseOk) == QueryTypes.IsSSVCLicenseOk)
            {
                var isSSVCLicenseOkDom = CreateAndLoadXmlDocument("<Result>" + _callContextProxy.IsLicenseOk() + "</Result>");
                AppendElementToResultDocument("IsSSVCLicenseOk", isSSVCLicenseOkDom, outDom, resultItemsElement);
            }

            if ((queryTypeEnd & QueryTypes.GetMessageCheckInterval) == QueryTypes.GetMessageCheckInterval)
            {
                // An empty default means a variable with neither value nor default_value yields an
                // empty Result element.
                var messageCheckInterval = GetVariable("MessageCheckInterval", string.Empty);
                var messageCheckIntervalDom = CreateAndLoadXmlDocument("<Result>" + messageCheckInterval + "</Result>");
                AppendElementToResultDocument("MessageCheckInterval", messageCheckIntervalDom, outDom, resultItemsElement);
            }

            if ((queryTypeEnd & QueryTypes.CoreGlobalLayoutPreference) == QueryTypes.CoreGlobalLayoutPreference)
            {
                // If reading the user's Core_GlobalLayout preference faults, ResetUserPreference
                // runs with empty documents and the read is retried once. The retry's result is
                // appended whether or not it faulted.
                var outDomPref = GetPreference("Core_GlobalLayout");
                if (Soap.HasAnyFault(outDomPref))
                {
                    _callContextProxy.ExecuteMethodByName("ResetUserPreference", new XmlDocument(), new XmlDocument());
                    outDomPref = GetPreference("Core_GlobalLayout");
                }
                AppendElementToResultDocument("Core_GlobalLayout", outDomPref, outDom, resultItemsElement);
            }

            if ((queryTypeEnd & QueryTypes.GetSsvcPreference) == QueryTypes.GetSsvcPreference)
            {
                var ssvcPreferenceXmlNode = GetPreference("SSVC_Preferences");
                AppendElementToResultDocument("SSVC_Preferences", ssvcPreferenceXmlNode, outDom, resultItemsElement);
            }

            if ((queryTypeEnd & QueryTypes.GetMetadataInfoDates) == QueryTypes.GetMetadataInfoDates)
            {
                // Adds its own GetMetadataInfoDates element directly, rather than going through
                // AppendElementToResultDocument.
                _metadataDatesProxy.SetMetadataDates(outDom, resultItemsElement);
            }

            if ((queryTypeEnd & QueryTypes.GetSearchCountModeExceptions) == QueryTypes.GetSearchCountModeExceptions)
            {
                // Reads the relationships of the World identity's preference and joins their
                // related_id texts with commas. Ids A and B give "<Result>A,B</Result>", and no
                // relationships give an empty Result.
                var preferenceResult =
                    GetPreferenceForWorld("Core_SearchCountModeException", "related_id");
                var xmlNodeList = preferenceResult.SelectNodes("//Item/related_id");
                var relatedIdList = new List<String>();
                for (int i = 0; i < xmlNodeList.Count; i += 1)
                {
                    relatedIdList.Add(xmlNodeList[i].InnerText);
                }
                var resultDom = CreateAndLoadXmlDocument("<Result>" + string.Join(",", relatedIdList) + "</Result>");
                AppendElementToResultDocument("Core_SearchCountModeException", resultDom, outDom, resultItemsElement);
            }

            if ((queryTypeEnd & QueryTypes.GetSearchCountMode) == QueryTypes.GetSearchCountMode)
            {
                var searchCountMode = GetVariable("Search Count Mode", string.Empty);
                var searchCountModeDom = CreateAndLoadXmlDocument("<Result>" + searchCountMode + "</Result>");
                AppendElementToResultDocument("SearchCountMode", searchCountModeDom, outDom, resultItemsElement);
            }

            if ((queryTypeEnd & QueryTypes.GetFavoriteItemTypes) == QueryTypes.GetFavoriteItemTypes)
            {
                // The JSON array from Favorites is placed as text inside a Result element, which
                // is then parsed as XML.
                var favoriteItemTypesDom = CreateAndLoadXmlDocument("<Result>" + this._favorites.GetFavoriteItemsJSONByCategory("ItemType") + "</Result>");
                AppendElementToResultDocument("FavoriteItemTypes", favoriteItemTypesDom, outDom, resultItemsElement);
            }

            if ((queryTypeEnd & QueryTypes.GetFavoriteSearches) == QueryTypes.GetFavoriteSearches)
            {
                var favoriteSearchesDom = CreateAndLoadXmlDocument("<Result>" + this._favorites.GetFavoriteItemsJSONByCategory("Search") + "</Result>");
                AppendElementToResultDocument("FavoriteSearches", favoriteSearchesDom, outDom, resultItemsElement);
            }

            if ((queryTypeEnd & QueryTypes.GetFavoriteGridLayouts) == QueryTypes.GetFavoriteGridLayouts)
            {
                // Same as the other favorite sections, with the category name "Grid Layout", which
                // contains a space.
                var favoriteGridLayoutsDom = CreateAndLoadXmlDocument("<Result>" + this._favorites.GetFavoriteItemsJSONByCategory("Grid Layout") + "</Result>");
                AppendElementToResultDocument("FavoriteGridLayouts", favoriteGridLayoutsDom, outDom, resultItemsElement);
            }

            if ((queryTypeEnd & QueryTypes.GetFavoriteItems) == QueryTypes.GetFavoriteItems)
            {
                var favoriteItemsDom = CreateAndLoadXmlDocument("<Result>" + this._favorites.GetFavoriteItemsJSONByCategory("Item") + "</Result>");
                AppendElementToResultDocument("FavoriteItems", favoriteItemsDom, outDom, resultItemsElement);
            }

            if ((queryTypeEnd & QueryTypes.GetSearchGridEnabledEditing) == QueryTypes.GetSearchGridEnabledEditing)
            {
                // Same steps as the search count mode exceptions block, applied to the
                // CoreSearchGridEnabledEditing preference.
                var preferenceResult =
                    GetPreferenceForWorld("CoreSearchGridEnabledEditing", "related_id");
                var xmlNodeList = preferenceResult.SelectNodes("//Item/related_id");
                var relatedIdList = new List<String>();
                for (int i = 0; i < xmlNodeList.Count; i += 1)
                {
                    relatedIdList.Add(xmlNodeList[i].InnerText);
                }
                var resultDom = CreateAndLoadXmlDocument("<Result>" + string.Join(",", relatedIdList) + "</Result>");
                AppendElementToResultDocument("CoreSearchGridEnabledEditing", resultDom, outDom, resultItemsElement);
            }
        }

        /// <summary>
        /// Looks up a Variable item by name. It returns its value if non-empty, otherwise its
        /// default_value if non-empty, otherwise superDefaultValue. The name is inserted into the
        /// query XML unescaped.
        /// </summary>
        internal string GetVariable(string name, string superDefaultValue)
        {
            //dom values:   <Item type="Variable" action="get" select="value, default_value">
            //                  <name>Search Count Mode</name>
            //              </Item>

            var result = _callContextProxy.GetItemInternal(CreateAndLoadXmlDocument(String.Format(CultureInfo.InvariantCulture,
                "<Item type='Variable' action='get' select='value, default_value'><name>{0}</name></Item>", name)));
            XmlNode node = result.SelectSingleNode("/*/*/Result/Item/value");
            if (node != null && !String.IsNullOrEmpty(node.InnerText))
            {
                return node.InnerText;
            }
            node = result.SelectSingleNode("/*/*/Result/Item/default_value");
            if (node != null && !String.IsNullOrEmpty(node.InnerText))
            {
                return node.InnerText;
            }
            return superDefaultValue;
        }


        /// <summary>
        /// Gets the preference of the current user's identity, with relationships of type
        /// prefItName. The raw response document is returned, faults included, for the caller to
        /// check.
        /// </summary>
        internal XmlDocument GetPreference(string prefItName)
        {
            var identityId = _callContextProxy.GetIdentityIdByUserId();
            return _callContextProxy.GetItemInternal(CreateAndLoadXmlDocument(String.Format(CultureInfo.InvariantCulture,
               "<Item type='Preference' action='get' select='identity_id'>" +
               "<identity_id>{0}</identity_id>" +
               "<Relationships>" +
               "<Item type='{1}'></Item>" +
               "</Relationships>" +
               "</Item>", identityId, prefItName)));
        }

        /// <summary>
        /// Same as GetPreference, but for the identity named World. Its relationships of type
        /// prefItName are returned with only the property itemSelectProperty selected.
        /// </summary>
        internal XmlDocument GetPreferenceForWorld(string prefItName, string itemSelectProperty)
        {
            return _callContextProxy.GetItemInternal(CreateAndLoadXmlDocument(String.Format(CultureInfo.InvariantCulture,
              "<Item type='Preference' action='get' select='identity_id'>" +
              "<identity_id>" +
              "<Item type='Identity'><name>World</name></Item>" +
              "</identity_id>" +
              "<Relationships>" +
              "<Item type='{0}' select='{1}' related_expand='0'></Item>" +
              "</Relationships>" +
              "</Item>", prefItName, itemSelectProperty)));
        }

        /// <summary>
        /// Creates a document through XmlHelper and loads the given markup into it. Every query and
        /// every Result wrapper in this class goes through here.
        /// </summary>
        internal static XmlDocument CreateAndLoadXmlDocument(string inDom)
        {
            var dom = Net.XmlHelper.CreateXmlDocument();
            Net.XmlHelper.LoadXml(dom, inDom);
            return dom;
        }

        /// <summary>
        /// Copies the whole markup of the source document, including its root element, into a new
        /// element named resultElementName. For example, "&lt;Result&gt;True&lt;/Result&gt;"
        /// becomes the content of an IsSSVCLicenseOk element under resultItemsElement.
        /// </summary>
        internal static void AppendElementToResultDocument(string resultElementName, XmlDocument outDomXmlWithOneResult, XmlDocument resultDocument, XmlElement resultItemsElement)
        {
            var resultElement = resultDocument.CreateElement(resultElementName);
            Net.XmlHelper.SetInnerXml(resultElement, outDomXmlWithOneResult.InnerXml);
            resultItemsElement.AppendChild(resultElement);
        }
    }
}
