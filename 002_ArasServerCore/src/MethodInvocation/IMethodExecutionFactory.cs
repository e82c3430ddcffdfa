using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MethodInvocation
{
    /// <summary>
    /// Gives the delegate that runs a server method.
    /// </summary>
    internal interface IMethodExecutionFactory
    {
        /// <summary>
        /// Each case must pair the same interface and event data type that
        /// ServerMethodInfoProvider.GetMethodInterface writes into the generated source. A mismatch
        /// is not caught when the delegate is built and only fails when the cast runs. Compilation
        /// is costly, so callers are expected to go through CachedMethodExecutionFactory.
        /// </summary>
        Action<MethodExecutionContext> GetMethodExecutionLambda(EventSpecificData eventSpecificData);
    }
}
