/*
 * A cache that stores nothing but keeps the same argument checks as a real one: Add returns false
 * and Get returns null.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Aras.Server.Core.AccessControl.Cache
{
    internal class DisabledCache : IAccessControlCache
    {
        public bool Add([NotNull] string key, [NotNull] object value)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            // False tells callers the value was not stored, the same result MemoryCache gives when
            // no insert happens.
            return false;
        }

        public object Get([NotNull] string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            return null;
        }
    }
}
