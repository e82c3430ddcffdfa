using System;
using System.Runtime.Caching;

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Expression term factory which provides means for workaround memory using strategy by sharing objects and allows to minimize countig of expression terms.
    /// </summary>
    public class ExpressionTermFlyweightFactory : TermFlyweightFactory, IExpressionTermFlyweightFactory
    {
        private static readonly object TermFlyweightFactoryApplicationDomainCacheLock = new object();
        private const string TermFlyweightFactoryApplicationDomainCacheKey = "ExpressionTermFlyweightFactory$key";
        private static WeakReference<IExpressionTermFlyweightFactory> _weakReferencedInstance = null;


        ///<summary>
        /// Returns instance if singleton.
        ///</summary>
        public static IExpressionTermFlyweightFactory Instance
        {
            get
            {
                IExpressionTermFlyweightFactory factory = null;
                // If instance was referenced in process and was not yet cleared 
                if(_weakReferencedInstance == null || !_weakReferencedInstance.TryGetTarget(out factory))
                {
                    factory = GetOrCreateTermFlyweightFactoryInHttpRuntimeCache();
                    _weakReferencedInstance = new WeakReference<IExpressionTermFlyweightFactory>(factory);
                }

                return factory;
            }
        }

        internal ExpressionTermFlyweightFactory() : base(ExpressionTermCreator.Instance)
        { }

        ///<summary>
        /// Get flyweight instance of a term by term properties: operator and operand variables.
        ///</summary>
        ///<param name="termOperator">Term operator</param>
        ///<param name="operandLeft">Left term operand</param>
        ///<param name="operandRight">Right term operand</param>
        ///<returns>Expression term</returns>
        public ExpressionTerm GetExpressionTerm(TermOperator termOperator, ITermOperand operandLeft, ITermOperand operandRight)
        {
            return GetTerm(termOperator, operandLeft, operandRight) as ExpressionTerm;
        }

        private static IExpressionTermFlyweightFactory GetOrCreateTermFlyweightFactoryInHttpRuntimeCache()
        {
            ObjectCache runtimeCache = MemoryCache.Default;
            IExpressionTermFlyweightFactory factory = runtimeCache[TermFlyweightFactoryApplicationDomainCacheKey] as IExpressionTermFlyweightFactory;

            if (factory == null)
            {
                // Double-checked locking ensures that only one factory is added to the cache under
                // this key in the process.
                lock (TermFlyweightFactoryApplicationDomainCacheLock)
                {
                     factory = runtimeCache[TermFlyweightFactoryApplicationDomainCacheKey] as IExpressionTermFlyweightFactory;
                     if (factory == null)
                    {
                        factory = new ExpressionTermFlyweightFactory();
                        // An empty policy sets no expiration, so the entry stays until the cache
                        // evicts it under memory pressure.
                        runtimeCache.Add(TermFlyweightFactoryApplicationDomainCacheKey, factory, new CacheItemPolicy());
                    }
                }
            }
            return factory;
        }
    }
}
