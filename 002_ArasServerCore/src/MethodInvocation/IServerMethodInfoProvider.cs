using Aras.Server.Core.Abstractions.Internal;
namespace Aras.Server.Core.MethodInvocation
{
    /// <summary>
    /// Gives the assembly information of a server method.
    /// </summary>
    internal interface IServerMethodInfoProvider
    {
        ServerMethodAssemblyInfo GetAssemblyInfo(CacheMethodInfo method, EventSpecificData eventSpecificData);
    }
}
