/*
 * Wraps another ISsvcLicenseManager and caches its result per database name for 30 seconds. The
 * cache is static, so every instance in the process shares the entries. AddOrUpdate calls
 * CreateCacheEntry for a database seen for the first time. Otherwise UpdateCacheEntry keeps the
 * cached entry unless it has expired or holds invalid license info, in which case the wrapped
 * manager is asked again.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Aras.Server.Core;

namespace Aras.Server.SSVC
{
  [ExcludeFromCodeCoverage]
  internal sealed class SsvcLicenseManagerWithCache: ISsvcLicenseManager, ISsvcLicenseManagerWithCache
  {
    private class LicenseInfoCacheEntry
    {
      public SsvcLicenseInfo LicenseInfo { get; }

      public DateTime UpdatedDateTime { get; }

      /// <summary>
      /// An entry stamped at time t expires after t+30 s. It also expires when the clock reads
      /// earlier than t, which forces a refresh after the system time moves backwards.
      /// </summary>
      public bool IsExpired => DateTime.Now > UpdatedDateTime.AddSeconds(LicenseMaxLifetime) || DateTime.Now < UpdatedDateTime;


      public LicenseInfoCacheEntry(SsvcLicenseInfo licenseInfo)
      {
        LicenseInfo = licenseInfo;
        UpdatedDateTime=DateTime.Now;
      }
    }

    private const int LicenseMaxLifetime = 30;//30 seconds

    private static readonly ConcurrentDictionary<string, LicenseInfoCacheEntry> CachedLicenses = new ConcurrentDictionary<string, LicenseInfoCacheEntry>();
    private readonly ISsvcLicenseManager _ssvcLicenseManager;
    private readonly IDatabase _database;

    public SsvcLicenseManagerWithCache(ISsvcLicenseManager ssvcLicenseManager, IDatabase database)
    {
      _ssvcLicenseManager = ssvcLicenseManager;
      _database = database;
    }

    public SsvcLicenseInfo GetLicenseInfo()
    {
      string databaseName = _database.DatabaseName;
      // The database name is the cache key, so a missing name would mix licenses of different
      // databases; it is rejected instead.
      if (string.IsNullOrEmpty(databaseName))
        throw new InvalidOperationException("Key of license cache can't be null");
      LicenseInfoCacheEntry entry = CachedLicenses.AddOrUpdate(databaseName, CreateCacheEntry, UpdateCacheEntry);
      return entry.LicenseInfo;

    }

    public void ClearCache()
    {
      // Drops the entries of every database, not just this instance's, because the dictionary is
      // static.
      CachedLicenses.Clear();
    }

    [ExcludeFromCodeCoverage]
    private LicenseInfoCacheEntry CreateCacheEntry(string key)
    {
      return new LicenseInfoCacheEntry(_ssvcLicenseManager.GetLicenseInfo());
    }

    [ExcludeFromCodeCoverage]
    private LicenseInfoCacheEntry UpdateCacheEntry(string key, LicenseInfoCacheEntry cachedEntry)
    {
      // If the cache is expired or license counters are not properly,
      // then we need to create a new cache entry, which will use LM.
      if (!cachedEntry.IsExpired && cachedEntry.LicenseInfo.IsValid)
      {
        return cachedEntry;
      }

      return CreateCacheEntry(key);
    }
  }
}
