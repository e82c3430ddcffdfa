/*
 * Answers license lookups for one feature by filtering a single cached list of all feature
 * licenses. That list is loaded from the database and tied to the Metadata segment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core
{
    interface ICacheFeatureLicense
    {
        List<FeatureLicenseInfo> GetLicenses(string featureName);
    }

    [CacheDependency(CacheSegmentType.Metadata, typeof(FeatureLicenseList), nameof(FeatureLicenseList.GetItemTypeDependencies))]
    class CacheFeatureLicense : ICacheFeatureLicense
    {
        readonly ICache _cache;
        readonly IDatabase _db;

        public CacheFeatureLicense(ICache cache, IDatabase db)
        {
            _cache = cache;
            _db = db;
        }

        public List<FeatureLicenseInfo> GetLicenses(string featureName)
        {
            // Null or empty names return null, not an empty list, so callers must handle both
            // results.
            if (string.IsNullOrEmpty(featureName))
            {
                return null;
            }

            FeatureLicenseList licenseList = _cache.CacheDriver(
                FeatureLicenseList.GetKey(),
                (ArrayList list) => FeatureLicenseList.GetInstance(_db.InnDatabase));

            // The match is ordinal and case-sensitive, and a feature with no licenses gives an
            // empty list. ToList builds a new list each call, so changing it leaves the cached
            // list's membership alone.
            return licenseList.Where(i => i.FeatureName.Equals(featureName, StringComparison.Ordinal)).ToList();
        }
    }
}
