namespace Aras.Server.Core.MethodInvocation
{
    /// <summary>
    /// Names the method configuration in use.
    /// </summary>
    internal interface IMethodConfigSettings
    {
        string GetMethodConfigName();
    }
}
