using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.MethodInvocation.Compilers;

namespace Aras.Server.Core
{
    /// <summary>
    /// Compiles a server method.
    /// </summary>
    internal interface IServerMethodCompiler
    {
        CompilationSummary CompileMethod(CacheMethodInfo method, EventSpecificData eventSpecificData, bool throwOnError);
    }
}
