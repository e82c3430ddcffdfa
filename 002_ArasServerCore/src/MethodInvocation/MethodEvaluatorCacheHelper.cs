/*
 * Thin wrapper over MemoryCache.Default that stores each entry with a file change monitor, so an
 * entry lasts until the watched file changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Caching;

namespace Aras.Server.Core.MethodInvocation
{
    internal static class MethodEvaluatorCacheHelper
    {
        internal static T Get<T>(string key) where T : class
        {
            // Returns null on a miss, which the cached reader treats as not cached.
            return (T)MemoryCache.Default[key];
        }

        internal static void Add(string key, object value, string monitoredFileName)
        {
            // The expiry is 1000 days away and there is no sliding window, so in practice the file
            // monitor or cache trimming removes the entry.
            var policy = new CacheItemPolicy
            {
                AbsoluteExpiration = DateTime.Now.AddDays(1000),
                SlidingExpiration = TimeSpan.Zero
            };
            policy.ChangeMonitors.Add(new HostFileChangeMonitor(new List<string>
            {
                monitoredFileName
            }));

            MemoryCache.Default.Add(key, value, policy);
        }
    }
}
