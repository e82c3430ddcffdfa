namespace Aras.Server.Core.MethodInvocation.Compilers
{
    internal interface ICompilationConfigurationBuilder
    {
        ServerMethodCompilationOptions GetCompilationConfiguration(ServerMethodAssemblyInfo assemblyInfo, CacheMethodInfo method);
    }
}
