/*
 * Serves as the server-side IOM connection, answering IOM calls inside the server process by
 * routing actions to an injected SOAP action handler and reading user, database, configuration and
 * license data from injected services. Construction only stores services; permissions, license
 * manager, SOAP action handler and CCO are resolved later by Initialize, which must run before
 * calls that use them. The URL-list methods ask the base class for Secure URLs. For SecurityToken
 * requests, both single and list URLs get per-file download tokens appended, obtained from a fresh
 * authentication broker. Vault and file-stream calls first install an authenticated request sender
 * built from a lazily created impersonation token provider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Aras.Common.Cryptography;
using Aras.IOM;
using Aras.IOM.OAuth;
using Aras.IOM.ServerExtensions;
using Aras.IOM.ServerExtensions.Authentication;
using Aras.IOM.ServerExtensions.Extensions;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.BrokerService;
using Aras.Server.Licensing;
using Aras.Server.Security;
using Aras.VisualBasic.CompilerServices;
using Autofac;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
	public class IOMConnection : ServerConnectionBase
	{
		private IPermissions permissions;
		private ILicenseManager _licenseManager;
#nullable enable
		internal const string ValidateUserXmlResultSessionKey = "aras_validateUserXmlResult_sessionKey";
		private IApplySoapAction? _applySoapAction;
#nullable restore
		public CallContext CCO;
		private IInnovatorContext _contextII;
		private IDatabase _database;
		private ILogger<IOMConnection> _logger;
		private ILogonUserInfo _logonUserInfo;
		private IInnovatorServerConfig _serverConfig;
		private IFrameworkLicenseInfo _frameworkLicenseInfo;
		private ISymmetricAlgorithms _algorithms;
		private ICacheIdentity _cacheIdentity;
		private ICacheItemType _cacheItemType;
		private IPermissionsProvider _permissionsProvider;
		private readonly IDiscoveryDocumentProvider _documentProvider;
		private readonly ITokenProviderFactory _tokenProviderFactory;
		/// <summary>
		/// Deferred setup run by Initialize; it holds the accessor delegates and the service
		/// provider until then.
		/// </summary>
		private readonly Action _initialize;

		internal IOMConnection(
							Func<IApplySoapAction> applySoapActionAccessor,
							IInnovatorContext contextII,
							IDatabase database,
							Func<ILicenseManager> licenseManagerAccessor,
							ILogger<IOMConnection> logger,
							ILogonUserInfo logonUserInfo,
							IInnovatorServerConfig serverConfig,
							IFrameworkLicenseInfo frameworkLicenseInfo,
							ISymmetricAlgorithms algorithms,
							ICacheIdentity cacheIdentity,
							ICacheItemType cacheItemType,
							IPermissionsProvider permissionsProvider,
							Func<IPermissions> permissionsAccessor,
							IDiscoveryDocumentProvider documentProvider,
							ITokenProviderFactory tokenProviderFactory,
							ILifetimeScope serviceProvider)
		{
			_contextII = contextII;
			_database = database;
			_logger = logger;
			_logonUserInfo = logonUserInfo;
			_serverConfig = serverConfig;
			_frameworkLicenseInfo = frameworkLicenseInfo;
			_algorithms = algorithms;
			_cacheIdentity = cacheIdentity;
			_cacheItemType = cacheItemType;
			_permissionsProvider = permissionsProvider;
			_documentProvider = documentProvider;
			_tokenProviderFactory = tokenProviderFactory;

			// The accessors are invoked only inside this delegate, so permissions,
			// _licenseManager, _applySoapAction and CCO stay null until Initialize is called; each
			// further call resolves them again and builds a new CallContext.
			_initialize = () =>
			{
				permissions = permissionsAccessor.Invoke();
				_licenseManager = licenseManagerAccessor.Invoke();
				_applySoapAction = applySoapActionAccessor.Invoke();

				CCO = new(serviceProvider, contextII);
			};

			// Sets the base class default vault URL type to Internal.
			DefaultVaultUrlType = Aras.IOM.VaultUrlType.Internal;
		}

		internal void Initialize()
		{
			_initialize();
		}

		private ITokenProvider? _tokenProvider;
		private ITokenProvider TokenProvider
		{
			get
			{
				// Created on first use and then reused for the life of this connection; the token
				// endpoint comes from the discovery document, the impersonated user and database
				// from the logon info.
				return _tokenProvider ?? (_tokenProvider = _tokenProviderFactory.CreateImpersonateTokenProvider(
					_documentProvider.GetDiscoveryDocument().TokenEndpoint,
					_logonUserInfo.ArasUser,
					_logonUserInfo.ArasDataBaseName));
			}
		}

		public override void DebugLog(string reason, object msg)
		{
			// XmlNode messages use the @ destructuring hint so structured logging providers can
			// capture the node's structure; other messages are rendered as plain values.
			_logger.LogDebug(msg is XmlNode ? "{reason}, msg: {@msg}" : "{reason}, msg: {msg}", reason, msg);
		}

		public override bool DebugLogP()
		{
			// Always reports debug logging as enabled; whether DebugLog output appears is left to
			// the logger's configured level.
			return true;
		}

		public override string getUserID()
		{
			return _logonUserInfo.ArasUserId;
		}

		public override string GetDatabaseName()
		{
			return _database.Id;
		}

		public override object GetOperatingParameter(string name, object defaultvalue)
		{
			return _serverConfig.GetOperatingParameter(name, defaultvalue);
		}

		public override void CallAction(string actionName, XmlDocument inDom, XmlDocument outDom)
		{
			XmlDocument? applySoapActionResult = outDom;
			_applySoapAction.Apply(actionName, inDom, applySoapActionResult, false);
			// When the result document is a different object from outDom, its root element is
			// imported into outDom, replacing any existing root; a result with no root element
			// becomes <Empty />.
			if (!object.ReferenceEquals(outDom, applySoapActionResult) && outDom is not null)
			{
				if (applySoapActionResult?.DocumentElement is null)
				{
					outDom.LoadXml("<Empty />");
				}
				else
				{
					var outDomResultNode = outDom.ImportNode(applySoapActionResult.DocumentElement, true);
					if (outDom.DocumentElement is null)
					{
						outDom.AppendChild(outDomResultNode);
					}
					else
					{
						outDom.ReplaceChild(outDomResultNode, outDom.DocumentElement);
					}
				}
			}
		}

		public override object GetSrvContext()
		{
			return _contextII;
		}

		public override string GetValidateUserXmlResult()
		{
			string result = string.Empty;
			// Reads the value stored in the session under the validate-user key; when it is
			// absent, the empty string set above is returned.
			object validateUserXmlResultObject = _contextII.Session[ValidateUserXmlResultSessionKey];
			if (validateUserXmlResultObject != null)
				result = Conversions.ToString(validateUserXmlResultObject);
			return result;
		}

		public override string GetLicenseInfo(string issuer, string addonName)
		{
			var innovatorGetLicenseInfoRequestParameters = BaseXml.CreateNewXMLDocument();
			var innovatorGetLicenseInfoResult = BaseXml.CreateNewXMLDocument();

			// Each optional child is added only when its argument is non-empty; with both empty
			// the request is a bare <Item/>.
			innovatorGetLicenseInfoRequestParameters.LoadXml("<Item/>");
			if (!string.IsNullOrEmpty(issuer))
				BaseXml.AppendNewNode(innovatorGetLicenseInfoRequestParameters.DocumentElement!, "issuer").InnerText = issuer;
			if (!string.IsNullOrEmpty(addonName))
				BaseXml.AppendNewNode(innovatorGetLicenseInfoRequestParameters.DocumentElement!, "name").InnerText = addonName;

			((IFrameworkLicenseInfo)_frameworkLicenseInfo).GetLicenseInfo(innovatorGetLicenseInfoRequestParameters.DocumentElement!, innovatorGetLicenseInfoResult);

			// Envelope and Body are matched by local name in either the SOAP 1.1 envelope
			// namespace or no namespace, while Result must be an unqualified child of Body.
			var resultNode = innovatorGetLicenseInfoResult.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result");

			// A missing Result element and an empty one both give null rather than an empty
			// string.
			if (resultNode == null || string.IsNullOrEmpty(resultNode.InnerXml))
				return null;

			return resultNode.InnerXml;
		}

		public override string getFileUrl(string fileId, UrlType type)
		{
			if (fileId == null)
			{
				throw new ArgumentNullException(nameof(fileId));
			}
			return base.getFileUrl(fileId, type);
		}

		public override string getFileUrl(string fileId, UrlType type, Aras.IOM.VaultUrlType vaultUrlType)
		{
			// The token is appended only for SecurityToken URLs; other types return the base URL
			// unchanged.
			string fileUrl = base.getFileUrl(fileId, type, vaultUrlType);
			if (type == UrlType.SecurityToken)
			{
				fileUrl = SetFileDownloadToken(fileId, fileUrl);
			}
			return fileUrl;
		}

		public override ArrayList getFileUrls(ArrayList fileIds, UrlType type)
		{
			if (fileIds == null)
			{
				throw new ArgumentNullException(nameof(fileIds));
			}
			if (fileIds.Count == 0)
			{
				throw new ArgumentException("List cannot be empty. Parameter name: fileIds");
			}
			// Base URLs are requested as Secure whatever type was asked for, so SecurityToken
			// differs only by the tokens appended afterwards.
			var fileUrls = base.getFileUrls(fileIds, UrlType.Secure);
			if (type == UrlType.SecurityToken)
			{
				SetFileDownloadTokens(fileIds, fileUrls);
			}
			return fileUrls;
		}

		[Obsolete("Obsolete starting from 14.35.0. Use ServerConnectionBase.getFileUrls(ArrayList, UrlType, Aras.IOM.VaultUrlType) instead.")]
		public ArrayList getFileUrls(ArrayList fileIds, UrlType type, VaultUrlType vaultUrlType)
		{
			if (fileIds == null)
			{
				throw new ArgumentNullException(nameof(fileIds));
			}
			if (fileIds.Count == 0)
			{
				throw new ArgumentException("List cannot be empty. Parameter name:fileIds");
			}
			// Maps the older enum onto Aras.IOM.VaultUrlType, treating every value other than
			// External as Internal, then delegates to the overload below.
			var omVaultUrlType = vaultUrlType == VaultUrlType.External ? Aras.IOM.VaultUrlType.External : Aras.IOM.VaultUrlType.Internal;
			var fileUrls = this.getFileUrls(fileIds, UrlType.Secure, omVaultUrlType);
			if (type == UrlType.SecurityToken)
			{
				SetFileDownloadTokens(fileIds, fileUrls);
			}
			return fileUrls;
		}

		public override ArrayList getFileUrls(ArrayList fileIds, UrlType type, Aras.IOM.VaultUrlType vaultUrlType)
		{
			if (fileIds == null)
			{
				throw new ArgumentNullException(nameof(fileIds));
			}
			if (fileIds.Count == 0)
			{
				throw new ArgumentException("List cannot be empty. Parameter name:fileIds");
			}
			var fileUrls = base.getFileUrls(fileIds, UrlType.Secure, vaultUrlType);
			if (type == UrlType.SecurityToken)
			{
				SetFileDownloadTokens(fileIds, fileUrls);
			}
			return fileUrls;
		}

		[Obsolete("Obsolete since 11.0 SP15. Do not use it. It will be removed in Innovator 12.0.")]
		protected override string? UserName
		{
			get
			{
				return _logonUserInfo.ArasUser;
			}
		}

		[Obsolete("Obsolete since 11.0 SP15. Do not use it. It will be removed in Innovator 12.0.")]
		protected override string? UserPassword
		{
			get
			{
				return _logonUserInfo.ArasUserPassword;
			}
		}

		public override string[] GetDatabases()
		{
			XmlDocument configXml = BaseXml.CreateNewXMLDocument(_serverConfig.GetDBListAsXml());
			// Collects each DB element's id attribute in document order; a list with no DB entries
			// yields an empty array.
			XPathNodeIterator databasesIds = configXml.CreateNavigator().Select("DBList/DB/@id");

			List<string> databases = new List<string>();

			while (databasesIds.MoveNext())
			{
				databases.Add(databasesIds.Current.Value);
			}

			return databases.ToArray();
		}

		protected override Aras.IOME.Licensing.ILicenseManagerWebService GetLicenseManagerWebService()
		{
			// Wraps _licenseManager, so this depends on Initialize having run.
			return new LicenseManagerToILicenseManagerWebServiceAdapter(_licenseManager);
		}

		protected override void OnBeforeCallActionThroughVaultServer()
		{
			// Calls through the vault server are refused while the database runs under snapshot
			// isolation; the request sender is set only after this check passes.
			if (_database.InnDatabase.IsolationLevel == IsolationLevel.Snapshot)
			{
				throw new InvalidOperationWithSnapshotIsolationLevelException();
			}

			SetRequestSender();
		}

		public override Stream? GetFileStream(Item fileItem)
		{
			// The authenticated sender has to be in place before the base class reads the file.
			SetRequestSender();
			return base.GetFileStream(fileItem);
		}

		public override void DownloadFile(Item fileItem, string fileName, bool overwrite)
		{
			SetRequestSender();
			base.DownloadFile(fileItem, fileName, overwrite);
		}

		private AuthenticationBrokerImplementation CreateBroker()
		{
			// A new broker is built on each call, and it takes the permissions resolved by
			// Initialize.
			return new AuthenticationBrokerImplementation(
				_contextII,
				_logonUserInfo,
				_database,
				_serverConfig,
				_algorithms,
				_cacheIdentity,
				_permissionsProvider,
				_cacheItemType,
				permissions,
				_documentProvider,
				_tokenProviderFactory,
				false);
		}

		private void SetRequestSender()
		{
			// Passes the current request's token when TokenValidationInfo is present and null
			// otherwise.
			this.SetAuthenticatedRequestSender(
				TokenProvider,
				_documentProvider.GetDiscoveryDocument().ProtocolType,
				_contextII.TokenValidationInfo?.Token);
		}

		private void SetFileDownloadTokens(ArrayList fileIds, ArrayList fileUrls)
		{
			// One parameter entry per id, all carrying this connection's database name, so the
			// tokens come back from a single broker call.
			var fileParams = new global::FileDownloadParameters[fileIds.Count];
			for (int i = 0; i < fileIds.Count; i++)
			{
				fileParams[i] = new global::FileDownloadParameters
				{
					fileId = fileIds[i].ToString(),
					dbName = GetDatabaseName()
				};
			}
			var tokens = CreateBroker().GetFilesDownloadTokens(fileParams);
			// Tokens are matched to URLs by index and the list is changed in place, e.g. URL U
			// with token T becomes U&token=T; fileUrls needs at least fileIds.Count entries.
			for (int i = 0; i < fileIds.Count; i++)
			{
				fileUrls[i] = $@"{fileUrls[i]}&token={tokens[i]}";
			}
		}

		private string SetFileDownloadToken(string fileId, string fileUrl)
		{
			var fileParams = new global::FileDownloadParameters
				{
					fileId = fileId,
					dbName = GetDatabaseName()
				};
			var token = CreateBroker().GetFileDownloadToken(fileParams);
			fileUrl = $@"{fileUrl}&token={token}";
			return fileUrl;
		}
	}
}
