/*
 * Returns the cached lists of languages and locales, both tied to the Metadata segment, using
 * loaders that read from the database connection.
 */
using System.Collections;

namespace Aras.Server.Core
{
    interface ICacheI18NHelper
    {
        LanguagesList GetLanguagesList();
        LocalesList GetLocalesList();
    }

    [CacheDependency(CacheSegmentType.Metadata, typeof(LanguagesList), nameof(LanguagesList.GetItemTypeDependencies))]
    [CacheDependency(CacheSegmentType.Metadata, typeof(LocalesList), nameof(LocalesList.GetItemTypeDependencies))]
    class CacheI18NHelper: ICacheI18NHelper    {
        private readonly ICache _cache;
        private readonly IDatabase _database;

        public CacheI18NHelper(ICache cache, IDatabase database)
        {
            _cache = cache;
            _database = database;
        }

        public LocalesList GetLocalesList()
        {
            return _cache.CacheDriver(
                LocalesList.GetKey(),
                (ArrayList list) => LocalesList.GetInstance(_database.InnDatabase)
            );
        }

        public LanguagesList GetLanguagesList()
        {
            // Languages are built by LanguagesListCreator, not by LanguagesList, while the key and
            // the cache dependency still come from LanguagesList.
            return _cache.CacheDriver<LanguagesList>(
                LanguagesList.GetKey(),
                (ArrayList list) => LanguagesListCreator.GetInstance(_database.InnDatabase)
            );
        }

    }
}
