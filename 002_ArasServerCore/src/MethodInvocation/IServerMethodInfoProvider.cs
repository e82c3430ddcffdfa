namespace Aras.Server.Core.MethodInvocation
{
    internal interface IServerMethodInfoProvider
    {
        ServerMethodAssemblyInfo GetAssemblyInfo(CacheMethodInfo method, EventSpecificData eventSpecificData);
    }
}
