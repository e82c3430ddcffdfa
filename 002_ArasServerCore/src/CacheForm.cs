/*
 * Maps a form name to its id through the cache, loading FormIdInfo from the database on a miss; a
 * null or empty name, or no entry, yields null.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    [CacheDependency(CacheSegmentType.Metadata, typeof(FormIdInfo))]
    internal class CacheForm : ICacheForm
    {
        private readonly ICache _cache;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;

        public CacheForm(ICache cache, IDatabase database, IErrorLookup errorLookup)
        {
            _cache = cache;
            _database = database;
            _errorLookup = errorLookup;
        }

        public string GetFormIdByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            return _cache.CacheDriver(FormIdInfo.GetKey(name), list => FormIdInfo.GetInstance(name, _database.InnDatabase, _errorLookup))?.Id;
        }
    }
}
