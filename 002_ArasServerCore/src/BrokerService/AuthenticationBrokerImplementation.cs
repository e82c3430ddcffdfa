/*
 * Issues and checks encrypted file download tokens, and can turn a valid one into a user token or
 * an OAuth access token. A file token is five apostrophe-separated fields,
 * timestamp'fileId'userId'password'userName, encrypted and carried as Base64Url. Issuing checks
 * CanGet on File for the session user. Validating checks the file id, the lifetime and CanGet for
 * the user stored in the token. Promotion also requires the context's TokenValidationInfo user to
 * be logon-enabled and in the Authenticators identity.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Aras.Server.Security;
using System.Globalization;
using System.Data;

namespace Aras.Server.Core.BrokerService
{
	using System.Security.Cryptography;
	using Aras.Common.Cryptography;
	using Aras.IOM.OAuth;
	using Aras.IOM.ServerExtensions;
	using Aras.OAuth.Model;
	using Aras.Server.Core.Abstractions.Internal;
	using Microsoft.AspNetCore.WebUtilities;

	internal class AuthenticationBrokerImplementation : ITempContextAuthenticationBrokerImplementation
	{
		private readonly IInnovatorContext _contextII;
		private readonly ILogonUserInfo _logonUserInfo;
		private readonly IDatabase _database;
		private readonly ISymmetricAlgorithms _algorithms;
		private readonly ICacheIdentity _cacheIdentity;
		private readonly IPermissionsProvider _permissionsProvider;
		private readonly ICacheItemType _cacheItemType;
		private readonly IPermissions _permissions;
		/// <summary>
		/// When true, ValidatePermissions first loads permissions for the checked user id into the
		/// permissions provider.
		/// </summary>
		private readonly bool _isTempContextUsed;
		private const int DefaultTokenLifetime = 100;
		/// <summary>
		/// Number of seconds a file token stays valid. It comes from the FileDownloadTokenLifetime
		/// operating parameter, or DefaultTokenLifetime when that is missing or not an integer.
		/// </summary>
		private readonly int _tokenLifetime;
		private readonly IDiscoveryDocumentProvider _documentProvider;
		private readonly ITokenProviderFactory _tokenProviderFactory;
		private readonly IDateTimeProvider _dateTimeProvider = new SystemDateTimeProvider();
		/// <summary>
		/// Field positions after splitting a file token on apostrophes; index 1 is the file id. A
		/// user token from GetUserToken has four fields in a different layout and is not read with
		/// these.
		/// </summary>
		private const int DateTimeIndex = 0;
		private const int UserIdIndex = 2;
		private const int PasswordIndex = 3;
		private const int UserNameIndex = 4;

		public AuthenticationBrokerImplementation(
			IInnovatorContext contextII,
			ILogonUserInfo logonUserInfo,
			IDatabase database,
			IInnovatorServerConfig serverConfig,
			ISymmetricAlgorithms algorithms,
			ICacheIdentity cacheIdentity,
			IPermissionsProvider permissionsProvider,
			ICacheItemType cacheItemType,
			IPermissions permissions,
			IDiscoveryDocumentProvider documentProvider,
			ITokenProviderFactory tokenProviderFactory,
			bool isTempContextUsed = false
		)
		{
			_contextII = contextII ?? throw new ArgumentNullException(nameof(contextII));
			_logonUserInfo = logonUserInfo ?? throw new ArgumentNullException(nameof(logonUserInfo));
			_database = database ?? throw new ArgumentNullException(nameof(database));
			serverConfig = serverConfig ?? throw new ArgumentNullException(nameof(serverConfig));
			_algorithms = algorithms ?? throw new ArgumentNullException(nameof(algorithms));
			_cacheIdentity = cacheIdentity ?? throw new ArgumentNullException(nameof(cacheIdentity));
			_permissionsProvider = permissionsProvider ?? throw new ArgumentNullException(nameof(permissionsProvider));
			_cacheItemType = cacheItemType ?? throw new ArgumentNullException(nameof(cacheItemType));
			_permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
			_documentProvider = documentProvider;
			_isTempContextUsed = isTempContextUsed;
			_tokenProviderFactory = tokenProviderFactory;

			// For example, "300" gives 300 seconds, while null, "" or "5m" fail TryParse and leave
			// 100.
			if (!int.TryParse(serverConfig.GetOperatingParameter("FileDownloadTokenLifetime", null)?.ToString(), out _tokenLifetime))
			{
				_tokenLifetime = DefaultTokenLifetime;
			}
		}

		public string GetFileDownloadToken(FileDownloadParameters param)
		{
			var fileId = param.fileId;
			// Permission is checked before any token is made, so a user without CanGet on the file
			// gets no token.
			ValidatePermissions(new[] { fileId }, GetContextParam("userId", _contextII.Session));
			return Encode(fileId, _algorithms, _contextII.Session);
		}

		public void ValidateFileDownloadToken(string token, FileDownloadParameters param)
		{
			string fileId = param.fileId;
			try
			{
				var tokenParts = Decode(token, _algorithms);
				// A token issued for one file cannot download another, because field 1 must match
				// the requested id exactly.
				if (!tokenParts[1].Equals(fileId, StringComparison.Ordinal))
				{
					throw new IncorrectFileIdException();
				}
				CheckThatTokenNotExpired(_dateTimeProvider, tokenParts);
				// Permissions are checked for the user id stored in the token, not for the current
				// session.
				ValidatePermissions(new[] { fileId }, tokenParts[2]);
			}
			catch (WrongTokenFormatException)
			{
				throw;
			}
			catch (PermissionsException)
			{
				throw;
			}
			catch (AuthenticationBrokerValidationException e)
			{
				throw new WrongTokenFormatException(e.Message, e);
			}
		}

		internal void CheckThatTokenNotExpired(IDateTimeProvider dateTimeProvider, string[] tokenParts)
		{
			var currentTime = Convert.ToDateTime(tokenParts[DateTimeIndex], CultureInfo.InvariantCulture);
			// For example, with the default 100 seconds, a token stamped 10:00:00 fails at
			// 10:01:41 (101 s) and passes at 10:01:40.
			var elapsedTime = dateTimeProvider.Now - currentTime;
			if (elapsedTime.TotalSeconds > _tokenLifetime)
			{
				throw new TokenTimeoutException();
			}
		}

		public string[] GetFilesDownloadTokens(FileDownloadParameters[] fileDownloadParams)
		{
			// A request naming more than one distinct dbName is rejected before any permission
			// check. One check then covers all file ids, and each token gets its own timestamp.
			if (fileDownloadParams.Select(fdp => fdp.dbName).Distinct().Count() > 1)
			{
				throw new DataException("Only single database is supported in this method");
			}

			ValidatePermissions(fileDownloadParams.Select(param => param.fileId), GetContextParam("userId", _contextII.Session));

			var tokens = new string[fileDownloadParams.Length];
			for (var i = 0; i < fileDownloadParams.Length; i++)
			{
				tokens[i] = Encode(fileDownloadParams[i].fileId, _algorithms, _contextII.Session);
			}
			return tokens;
		}

		public string ValidateFileDownloadTokenAndPromote(string token, FileDownloadParameters param)
		{
			ValidateFileDownloadToken(token, param);

			// After the file token is validated, the calling context must also resolve to an
			// enabled user in Authenticators. A null TokenValidationInfo fails here.
			AuthenticateUser(_contextII.TokenValidationInfo);

			// The user token drops the file id and gets a fresh timestamp.
			return GetUserToken(token);
		}

		public string ValidateFileDownloadTokenAndPromoteAccessToken(string token, FileDownloadParameters param)
		{
			ValidateFileDownloadToken(token, param);

			AuthenticateUser(_contextII.TokenValidationInfo);

			// The user name comes from field 4 of the file token, while the database comes from
			// the validated context.
			var userName = GetUserNameFromFileToken(token);

			var databaseName = _contextII.TokenValidationInfo.Database;

			return GetAccessTokenForNewUser(_tokenProviderFactory, _documentProvider, userName, databaseName);
		}

		private static string GetAccessTokenForNewUser(ITokenProviderFactory tokenProviderFactory, IDiscoveryDocumentProvider documentProvider, string userName, string databaseName)
		{
			// Blocks on both async calls, so this returns only once the access token task has
			// completed.
			var authenticationDiscoveryDocument = documentProvider.GetDiscoveryDocumentAsync().ConfigureAwait(false).GetAwaiter().GetResult();
			var tokenProvider = tokenProviderFactory.CreateImpersonateTokenProvider(authenticationDiscoveryDocument.TokenEndpoint, userName, databaseName);
			var accessToken = tokenProvider.GetAccessTokenAsync().ConfigureAwait(false).GetAwaiter().GetResult();
			return accessToken;
		}

		private string GetUserNameFromFileToken(string token)
		{
			return Decode(token, _algorithms)[UserNameIndex];
		}

		internal static string[] Decode(string token, ISymmetricAlgorithms algorithms)
		{
			string[] tokenParts;
			try
			{
				// The Base64Url text is decoded to bytes, decrypted to a string and split on the
				// apostrophe. Decoding or decryption failures surface as
				// WrongTokenFormatException.
				var decoded = Base64UrlTextEncoder.Decode(token);
				tokenParts = algorithms.DecryptBytes(decoded).Split('\'');
			}
			catch (CryptographicException e)
			{
				throw new WrongTokenFormatException(e.Message, e.InnerException);
			}
			catch (FormatException e)
			{
				throw new WrongTokenFormatException(e.Message, e.InnerException);
			}
			return tokenParts;
		}

		internal static string Encode(string fileId, ISymmetricAlgorithms algorithms, IInnovatorSession session)
		{
			// Uses a 12-hour clock with an AM/PM marker in the invariant culture, which
			// Convert.ToDateTime parses back with the same culture.
			var dateTimeNow = DateTime.Now.ToString("MM.dd.yyyy hh:mm:ss tt", CultureInfo.InvariantCulture);
			var message = string.Format(CultureInfo.InvariantCulture, "{0}'{1}'{2}'{3}'{4}", dateTimeNow, fileId, GetContextParam("userId", session), GetContextParam("password", session), GetContextParam("user", session));
			return Base64UrlTextEncoder.Encode(algorithms.EncryptString(message));
		}

		private void ValidatePermissions(IEnumerable<string> fileIds, string userId)
		{
			bool switchUser = false;
			// GetContextParam returns the literal "userId" when the session has no arasUSERID.
			// That marks a request without a logged-on session user, so the given id is set as the
			// logon user for the check only.
			if (string.Equals(GetContextParam("userId", _contextII.Session), "userId", StringComparison.Ordinal))
			{
				_logonUserInfo.ArasUserId = userId;
				switchUser = true;
			}

			if (_isTempContextUsed)
			{
				_permissionsProvider.SetPermissions(_database.InnDatabase, userId);
			}

			try
			{
				var fileItemType = _cacheItemType.GetItemType(CriteriaType.Name, "File");
				_permissions.CheckPermissions(fileItemType, fileIds.ToArray(), PermissionType.CanGet);
			}
			finally
			{
				// Cleared in finally so that a failed permission check does not leave the borrowed
				// user id set.
				if (switchUser)
				{
					_logonUserInfo.ArasUserId = null;
				}
			}
		}

		/// <summary>
		/// When the session or the value is null, returns a placeholder; for dbName it is lowercase
		/// "dbname". Any unrecognised name returns null.
		/// </summary>
		internal static string GetContextParam(string paramName, IInnovatorSession session)
		{
			string paramValue = null;

			if (string.Equals(paramName, "userId", StringComparison.Ordinal))
			{
				paramValue = session?["arasUSERID"]?.ToString() ?? "userId";
			}
			else if (string.Equals(paramName, "user", StringComparison.Ordinal))
			{
				paramValue = session?["arasUSER"]?.ToString() ?? "user";
			}
			else if (string.Equals(paramName, "dbName", StringComparison.Ordinal))
			{
				paramValue = session?["DatabaseName"]?.ToString() ?? "dbname";
			}
			else if (string.Equals(paramName, "password", StringComparison.Ordinal))
			{
				paramValue = session?["arasPWD"]?.ToString() ?? "password";
			}

			return paramValue;
		}

		private void AuthenticateUser(TokenValidationInfo tokenValidationInfo)
		{
			if (tokenValidationInfo == null)
			{
				throw new PermissionsException();
			}

			string userId = GetUserId(_database.InnDatabase, tokenValidationInfo.User);
			IsMemberOf(_cacheIdentity, _database.InnDatabase, userId);
		}

		private static string GetUserId(InnovatorDatabase database, string loginName)
		{
			// Only users with logon enabled and an exact login name match qualify. If no row comes
			// back, PermissionsException is raised.
			var query = @"
SELECT [ID]
FROM " + database.GetDefaultSchemaName() + "." + database.QuoteName("USER") + @"
WHERE [LOGON_ENABLED] = @logonEnabled 
	AND [LOGIN_NAME] = @loginName";

			var parameters = new InnovatorDBCommandParameterCollection
			{
			   { "@logonEnabled", InnovatorDataType.boolean_, "1" },
			   { "@loginName", InnovatorDataType.string_, loginName }
			};
			var ds = database.ExecuteSelectCommand(query, parameters);
			if (ds.Eof)
			{
				throw new PermissionsException();
			}

			return (string)ds["id"]!;
		}

		private static void IsMemberOf(ICacheIdentity cacheIdentity, IInnovatorDatabase connection, string userId)
		{
			// The user must belong to the Authenticators system identity, checked against the
			// identity list built for that user id.
			var identities = new string[] { SysIdentities.Authenticators };
			var identPerms = IdentitiesManager.Create(connection, cacheIdentity, userId);

			if (!identPerms.IdentityListHasId(identities))
			{
				throw new PermissionsException();
			}
		}

		private string GetUserToken(string token)
		{
			var tokenParts = Decode(token, _algorithms);
			// The user token layout is timestamp'userId'password'userName, which GetUserCredential
			// reads back.
			var message = string.Format(CultureInfo.InvariantCulture, "{0}'{1}'{2}'{3}", DateTime.Now.ToString("MM.dd.yyyy hh:mm:ss tt", CultureInfo.InvariantCulture), tokenParts[UserIdIndex], tokenParts[PasswordIndex], tokenParts[UserNameIndex]);
			return Base64UrlTextEncoder.Encode(_algorithms.EncryptString(message));
		}

		internal static string[] GetUserCredential(string userToken, ISymmetricAlgorithms algorithms)
		{
			var tokenParts = Decode(userToken, algorithms);
			var tokenCreatedTime = Convert.ToDateTime(tokenParts[0], CultureInfo.InvariantCulture);
			// User tokens last 24 hours: 60*60*24 = 86400 seconds after the stamped time.
			if ((DateTime.Now - tokenCreatedTime).TotalSeconds > 60 * 60 * 24)
			{
				throw new TokenTimeoutException();
			}
			return new[] { tokenParts[1], tokenParts[2], tokenParts[3] };
		}
	}
}
