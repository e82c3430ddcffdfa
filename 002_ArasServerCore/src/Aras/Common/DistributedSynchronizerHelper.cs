/*
 * Extension that finds the cache storage for a call context: a null context gives null, an
 * ICallContextInternal yields its CacheStorage, and anything else is cast to IStorage.
 */
namespace Aras.Common {
    using Server.Core;
    using Server.Core.Abstractions.Internal;

    internal static class DistributedSynchronizerHelper {
        public static Aras.Common.IStorage GetStorage(this BaseCallContextInternal cco) {
            if (cco == null) {
                return null;
            }
            ICallContextInternal callContext = cco as ICallContextInternal;
            return callContext != null ? callContext.CacheStorage : cco as IStorage;
        }
    }
}
