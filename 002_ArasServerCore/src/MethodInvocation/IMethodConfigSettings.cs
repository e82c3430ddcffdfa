namespace Aras.Server.Core.MethodInvocation
{
    internal interface IMethodConfigSettings
    {
        string GetMethodConfigName();
    }
}
