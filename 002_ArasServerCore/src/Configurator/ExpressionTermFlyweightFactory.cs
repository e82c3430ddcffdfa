/*
 * Supplies one process-wide ExpressionTermFlyweightFactory, built on TermFlyweightFactory with an
 * ExpressionTermCreator. Instance first tries a weakly held static reference. When that reference
 * is unset or its target has been collected, it fetches the factory from MemoryCache.Default under
 * a fixed key, creating and adding the factory there if it is absent, and then wraps it weakly
 * again. The cache entry, added with a default CacheItemPolicy, holds the strong reference; the
 * weak reference only saves the cache lookup.
 */
using System;
using System.Runtime.Caching;

namespace Aras.Server.Core.Configurator
{
    public class ExpressionTermFlyweightFactory: TermFlyweightFactory, IExpressionTermFlyweightFactory
    {
        private const string TermFlyweightFactoryApplicationDomainCacheKey = "ExpressionTermFlyweightFactory$key";
        private static readonly object TermFlyweightFactoryApplicationDomainCacheLock = new object();
        private static WeakReference<IExpressionTermFlyweightFactory> _weakReferencedInstance;

        public static IExpressionTermFlyweightFactory Instance 
        { 
            get
            {
                IExpressionTermFlyweightFactory termFlyweightFactory = null;

                // True only when a reference exists and its target is still alive. An unset
                // reference yields null, which is not true, so the cache path runs.
                if (_weakReferencedInstance?.TryGetTarget(out termFlyweightFactory) != true)
                {
                    termFlyweightFactory = ExpressionTermFlyweightFactory.GetOrCreateTermFlyweightFactoryInHttpRuntimeCache();
                    _weakReferencedInstance = new WeakReference<IExpressionTermFlyweightFactory>(termFlyweightFactory);
                }

                return termFlyweightFactory; 
            } 
        }

        internal ExpressionTermFlyweightFactory()
            : base(ExpressionTermCreator.Instance)
        {
        }

        public ExpressionTerm GetExpressionTerm(TermOperator termOperator, ITermOperand operandLeft, ITermOperand operandRight)
        {
            // The as cast yields null if the base returns an ITerm that is not an ExpressionTerm.
            return GetTerm(termOperator, operandLeft, operandRight) as ExpressionTerm;
        }

        private static IExpressionTermFlyweightFactory GetOrCreateTermFlyweightFactoryInHttpRuntimeCache()
        {
            var httpRuntimeCacheStorage = MemoryCache.Default;
            var termFlyweightFactory = httpRuntimeCacheStorage[TermFlyweightFactoryApplicationDomainCacheKey] as IExpressionTermFlyweightFactory;

            if (termFlyweightFactory == null)
            {
                lock (TermFlyweightFactoryApplicationDomainCacheLock)
                {
                    // Read again inside the lock, because another thread may have added the
                    // factory between the first read and taking the lock. Without this second
                    // check, two factories could be created.
                    termFlyweightFactory = httpRuntimeCacheStorage[TermFlyweightFactoryApplicationDomainCacheKey] as IExpressionTermFlyweightFactory;

                    if (termFlyweightFactory == null)
                    {
                        termFlyweightFactory = new ExpressionTermFlyweightFactory();
                        httpRuntimeCacheStorage.Add(TermFlyweightFactoryApplicationDomainCacheKey, termFlyweightFactory, new CacheItemPolicy());
                    }
                }
            }

            return termFlyweightFactory;
        }
    }
}
