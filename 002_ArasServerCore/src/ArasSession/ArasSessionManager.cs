/*
 * Lists and ends active user sessions on behalf of super users. The listing reads the cached
 * active-user list, optionally sorted by login. It writes one aras_user element per session with
 * login and activity times, the database id and the consumed license features, and it flags the
 * caller's own session. Deletion takes each aras_user element with action='delete'. For each id it
 * releases the session's licenses, removes its stored user info and clears its cached entry. Ids
 * with no cached active user are skipped.
 */
using System;
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.SoapActions;
using Aras.Server.Licensing;
namespace Aras.Server.Core.ArasSession
{
	internal class ArasSessionManager : IArasSessionManager
	{
		private readonly ICache _cache;

		private readonly ICacheArasSessionManager _cacheArasSessionManager;

		private readonly IInnovatorContext _contextII;

		private readonly IDatabase _database;

		private readonly IErrorLookup _errorLookup;

		private readonly ILicenseManager _licenseManager;

		private readonly IInnovatorSession _sessionII;

		private readonly ISecurityPermissions _secPermissions;

		private readonly ISoapActionNameTransformer _soapActionNameTransformer;

		public ArasSessionManager(ICache cache, ICacheArasSessionManager cacheArasSessionManager, IInnovatorContext contextII, IDatabase database,
			IErrorLookup errorLookup, ILicenseManager licenseManager, IInnovatorSession sessionII, ISecurityPermissions secPermissions, ISoapActionNameTransformer soapActionNameTransformer)
		{
			_cache = cache;
			_cacheArasSessionManager = cacheArasSessionManager;
			_contextII = contextII;
			_database = database;
			_errorLookup = errorLookup;
			_sessionII = sessionII;
			_licenseManager = licenseManager;
			_secPermissions = secPermissions;
			_soapActionNameTransformer = soapActionNameTransformer;
		}

		/// <summary>
		/// Get a list of users that are currently signed into the database.
		/// </summary>
		/// <param name="inDom">The request; may be null. An orderBy attribute of "login" sorts the list by login name.</param>
		/// <param name="outDom">filled with the currently signed in users.</param> 
		public void GetUsersList(XmlDocument inDom, XmlDocument outDom)
		{
			// The permission check comes before inDom is inspected.
			_secPermissions.ThrowErrorIfNotSuperUser(_errorLookup, "GetUsersList", true);

			// Null-conditional access lets inDom or its root be null, which means no sorting; any
			// orderBy other than exactly "login" also keeps the cache order.
			bool orderByName = inDom?.DocumentElement?.GetAttribute("orderBy") == "login";

			GetUsersList(_sessionII.ArasSessionId, outDom, orderByName);
		}

		/// <summary>
		/// Takes the session to flag as self as an argument instead of reading it from the current
		/// session, and throws if outDom is null.
		/// </summary>
		public void GetUsersList(string arasSessionId, XmlDocument outDom, bool orderByName)
		{
			if (outDom == null)
				throw new ArgumentNullException(nameof(outDom));

			// Every aras_user element is appended under the node returned here.
			var queryItemsNode = Soap.MakeBordersImplementation(outDom);

			var activeUserList = _cacheArasSessionManager.GetActiveUserList();

			var userInfoCollectionIdx = orderByName
				? activeUserList.OrderByLoginName()
				: activeUserList;

			foreach (var p in userInfoCollectionIdx)
			{
				string currentArasSessionId = p.ArasSessionId;
				XmlElement node = queryItemsNode.AppendNewNode("aras_user");
				node.SetAttribute("id", currentArasSessionId);
				node.SetItemProperty("login", p.LoginName);
				// Times use the "G" format of the current culture, so their text follows the
				// server's culture settings.
				node.SetItemProperty("loginTime", p.LoginTime.ToString("G"));
				node.SetItemProperty("lastActivity", p.LastActivityTime.ToString("G"));
				node.SetItemProperty("comments", "comments");
				node.SetItemProperty("db", _database.Id);
				node.SetItemProperty("consumed_features", GetConsumedFeatures(currentArasSessionId));

				// Ordinal comparison, so only an identical id marks the element as self.
				if (string.Equals(arasSessionId, currentArasSessionId, StringComparison.Ordinal))
				{
					node.SetAttribute("self", "true");
				}
			}
		}

		public void DeleteUsers(XmlDocument inDom, XmlDocument outDom)
		{
			if (inDom == null)
			{
				throw new ArgumentNullException(nameof(inDom));
			}

			if (outDom == null)
			{
				throw new ArgumentNullException(nameof(outDom));
			}

			_secPermissions.ThrowErrorIfNotSuperUser(_errorLookup, "DeleteUsers", true);

			// The XPath matches at any depth, so the elements need not sit directly under the
			// root.
			XmlNodeList deleteElements = inDom.SelectNodes("//aras_user[@action='delete']");

			// With nothing to delete, a general server fault is written to outDom and the method
			// returns without the ok response.
			if (deleteElements.Count == 0)
			{
				string errorMsg = _errorLookup.Lookup("DeleteUsers_InternalError");
				Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, errorMsg,
											  "ArasSessionManager: DeleteUsers: Users to be deleted are not specified.");
				return;
			}

			for (int i = 0, count = deleteElements.Count; i < count; i++)
			{
				string tmpSessId = (deleteElements[i] as XmlElement).GetAttribute("id");
				RemoveSessionFromApp(tmpSessId);
			}

			// The ok response is built only after every listed session has been handled.
			Soap.MakeResponseMessage(outDom, "ok", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
		}

		public void RemoveSessionFromApp(string tmpSessId)
		{
			// Sessions missing from the active-user cache are skipped without error.
			if (_cacheArasSessionManager.GetActiveUserInfo(tmpSessId) == null)
				return;

			// Licenses are released first, then the stored user info is removed, then the cached
			// ActiveUser entry is cleared.
			_licenseManager.ReleaseAllLicensesConsumedInSpecificSession(tmpSessId);

			ActiveUserInfo.RemoveUserInfo(tmpSessId, _database.InnDatabase);

			_cache.ClearCachedItemById("ActiveUser", tmpSessId);
		}

		private string GetConsumedFeatures(string arasSessionId)
		{
			// Feature names are joined with semicolons, so features A and B give "A;B" and no
			// features give an empty string.
			var featureNameCollection = _licenseManager.GetConsumedFeatures(arasSessionId).Select(x => x.Name);

			return string.Join(";", featureNameCollection);
		}
	}
}
