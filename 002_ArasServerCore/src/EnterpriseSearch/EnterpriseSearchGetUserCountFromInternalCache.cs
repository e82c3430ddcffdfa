/*
 * Returns how many users the identity cache lists for SysIdentities.World, optionally leaving out
 * users who cannot log in. Before counting, Main builds cache settings from the request's cacheId
 * and slidingExpirationSeconds, passes them to ValidateCacheSettings and stores them on the
 * injected AccessControlCacheSettings. It then writes the count as a userCount element inside a
 * new Item under the response's Result.
 */
using System;
using System.Globalization;
using Aras.Server.Core.AccessControl.Cache;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.PermissionsImplementation.GetUsersWithAccessToItems;

namespace Aras.Server.Core.EnterpriseSearch
{
    internal class EnterpriseSearchGetUserCountFromInternalCache : IInternalMethod
    {
        private readonly AccessControlCacheSettings _accessControlCacheSettings;
        private readonly IUserIdentityCache _userIdentityCache;
        private readonly IErrorLookup _errorLookup;
        private readonly ValidateCacheSettings _validateCacheSettings;

        public EnterpriseSearchGetUserCountFromInternalCache(AccessControlCacheSettings accessControlCacheSettings,
            IUserIdentityCache userIdentityCache, IErrorLookup errorLookup, ValidateCacheSettings validateCacheSettings)
        {
            _accessControlCacheSettings = accessControlCacheSettings;
            _userIdentityCache = userIdentityCache;
            _errorLookup = errorLookup;
            _validateCacheSettings = validateCacheSettings;
        }

        /// <summary>
        /// Get count of users
        /// </summary>
        /// <param name="inDom">Xml document with request</param>
        /// <param name="outDom">Xml document with response</param>
        /// <param name="eventData">Event data (not used)</param>
        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            var requestNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);

            SetAccessControlCacheSettings(requestNode);
            // Only the exact text "1" turns the exclusion on; a missing node or any other value
            // counts all users.
            var excludeUsersUnableToLogin = requestNode.SelectSingleNode("excludeUsersUnableToLogin")?.InnerText == "1";

            var userIds = _userIdentityCache.GetUserIdsByIdentityId(SysIdentities.World, excludeUsersUnableToLogin);
            var resultData = userIds.Count.ToString(CultureInfo.InvariantCulture);

            WriteResultToXml(outDom, resultData);
        }

        private void SetAccessControlCacheSettings(XmlNode itemNode)
        {
            // A missing node gives a sliding expiration of ten minutes. A present node must hold
            // whole seconds: "90" gives 90 seconds, and a non-integer throws ArgumentException. A
            // missing cacheId node leaves CacheId null.
            var slidingExpirationNode = itemNode.SelectSingleNode("slidingExpirationSeconds");
            var slidingExpiration = slidingExpirationNode == null
                ? TimeSpan.FromMinutes(10d)
                : ConvertToTimeSpan(slidingExpirationNode.InnerText);

            var querySettings = new CacheSettings
            {
                CacheId = itemNode.SelectSingleNode("cacheId")?.InnerText,
                SlidingExpiration = slidingExpiration,
            };

            // The settings are stored only after Ask returns, so the shared settings object never
            // holds values that skipped validation.
            _validateCacheSettings.Ask(querySettings);
            _accessControlCacheSettings.CacheSettings = querySettings;
        }

        private static TimeSpan ConvertToTimeSpan(string slidingExpirationString)
        {
            if (!int.TryParse(slidingExpirationString, out var slidingExpirationSeconds))
            {
                throw new ArgumentException("SlidingExpiration must be an integer");
            }

            return TimeSpan.FromSeconds(slidingExpirationSeconds);
        }

        private static void WriteResultToXml(XmlDocument xml, string result)
        {
            // Finds Result under Envelope and Body, accepting the SOAP envelope namespace or no
            // namespace. The response must already contain that element, because the new Item is
            // appended to the node found.
            var EnvelopeTag = xml.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result");

            var item = xml.CreateElement("Item");
            item.InnerXml = "<userCount>" + result + "</userCount>";
            EnvelopeTag.AppendChild(item);
        }
    }
}
