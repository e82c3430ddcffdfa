/*
 * Resolves a lookup message by name through the base cache. On a miss it builds LookupMessageInfo
 * from the database, the template loader, the session's i18n context and the logger factory. When
 * no text is found, the name itself is the fallback.
 */
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    [CacheDependency(CacheSegmentType.Metadata, typeof(LookupMessageInfo))]
    internal class CacheErrorLookup : ICacheErrorLookup
    {
        private readonly IBaseCache _baseCache;
        private readonly IDatabase _database;
        private readonly ITemplateLoader _templateLoader;
        private readonly ISessionI18nProvider _sessionI18NProvider;
        private readonly ILoggerFactory _loggerFactory;

        public CacheErrorLookup(IBaseCache baseCache, IDatabase database, ITemplateLoader templateLoader, ISessionI18nProvider sessionI18NProvider, ILoggerFactory loggerFactory)
        {
            _baseCache = baseCache;
            _database = database;
            _templateLoader = templateLoader;
            _sessionI18NProvider = sessionI18NProvider;
            _loggerFactory = loggerFactory;
        }

        public string GetLookupMessage(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            var result = _baseCache.CacheDriverNotNull(LookupMessageInfo.GetKey(name), list => LookupMessageInfo.GetInstance(name, _database, _templateLoader, _sessionI18NProvider.GetSessionI18nContext(), _loggerFactory));
            var lookupText = string.Empty;
            if (result != null)
            {
                lookupText = result.Message;
            }

            // A null or empty message falls back to the name, so a name with no stored text comes
            // back unchanged; a null or empty name has already returned null above.
            return string.IsNullOrEmpty(lookupText) ? name : lookupText;
        }
    }
}
