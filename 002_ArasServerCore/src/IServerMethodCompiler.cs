/*
 * Declares the compiler of a cached server method, which takes the method and its event-specific
 * data and returns a compilation summary.
 */
using Aras.Server.Core.Abstractions.Internal;
namespace Aras.Server.Core
{
    /// <summary>
    /// Compiles a server method.
    /// </summary>
    internal interface IServerMethodCompiler
    {
        MethodInvocation.Compilers.CompilationSummary CompileMethod(CacheMethodInfo method, EventSpecificData eventSpecificData, bool throwOnError);
    }
}
