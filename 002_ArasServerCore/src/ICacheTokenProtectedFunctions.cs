namespace Aras.Server.Core
{
    internal interface ICacheTokenProtectedFunctions
    {
    }
}
