namespace Aras.Server.Core.MethodInvocation.Compilers
{
    /// <summary>
    /// Builds the compilation options for a server method.
    /// </summary>
    internal interface ICompilationConfigurationBuilder
    {
        ServerMethodCompilationOptions GetCompilationConfiguration(ServerMethodAssemblyInfo assemblyInfo, CacheMethodInfo method);
    }
}
