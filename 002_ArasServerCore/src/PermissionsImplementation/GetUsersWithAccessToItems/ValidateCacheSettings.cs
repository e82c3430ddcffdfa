/*
 * Checks cache settings. CacheId must not be empty, and SlidingExpiration must lie between one
 * second and one hour inclusive; otherwise ArgumentException is thrown.
 */
using System;

namespace Aras.Server.Core.PermissionsImplementation.GetUsersWithAccessToItems
{
    class ValidateCacheSettings : IQuery<CacheSettings, bool>
    {
        public bool Ask(CacheSettings context)
        {
            if (string.IsNullOrEmpty(context.CacheId))
            {
                throw new ArgumentException("GetUsersWithAccessToItems(): 'CacheID' string must not be empty");
            }

            // Example: 500 ms fails the first test, 61 minutes fails the second, and exactly one
            // hour gives TotalHours 1 and passes.
            if (context.SlidingExpiration.TotalSeconds < 1 || context.SlidingExpiration.TotalHours > 1)
            {
                throw new ArgumentException("GetUsersWithAccessToItems(): 'SlidingExpiration' is out of expected range. Please specify value in a range from 1 second to 1 hour");
            }

            return true;
        }
    }
}
