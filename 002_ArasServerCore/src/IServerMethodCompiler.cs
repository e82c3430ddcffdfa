namespace Aras.Server.Core
{
    internal interface IServerMethodCompiler
    {
        CompilationSummary CompileMethod(CacheMethodInfo method, EventSpecificData eventSpecificData, bool throwOnError);
    }
}
