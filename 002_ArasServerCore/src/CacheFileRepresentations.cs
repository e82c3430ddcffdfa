/*
 * Fetches file representation type info for a representation type id through the shared cache, in
 * the Metadata segment. The loader reads from the database connection and is also passed the error
 * lookup.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Collections;

namespace Aras.Server.Core
{
    interface ICacheFileRepresentations
    {
        FileRepresentationTypeInfo GetFileRepresentationTypeInfo(string frRepTypeId);
    }

    [CacheDependency(CacheSegmentType.Metadata, typeof(FileRepresentationTypeInfo), nameof(FileRepresentationTypeInfo.GetItemTypeDependencies))]
    class CacheFileRepresentations : ICacheFileRepresentations
    {
        readonly ICache _cache;
        readonly IDatabase _database;
        readonly IErrorLookup _errorLookup;


        public CacheFileRepresentations(ICache cache, IDatabase database, IErrorLookup errorLookup)
        {
            _cache = cache;
            _database = database;
            _errorLookup = errorLookup;
        }

        public FileRepresentationTypeInfo GetFileRepresentationTypeInfo(string frRepTypeId)
        {
            // There is one cache entry per frRepTypeId. The lambda captures the id and ignores its
            // key argument.
            return _cache.CacheDriver(
                FileRepresentationTypeInfo.GetKey(frRepTypeId),
                (ArrayList key) => FileRepresentationTypeInfo.GetInstance(frRepTypeId, _database.InnDatabase, _errorLookup)
            );
        }
    }
}
