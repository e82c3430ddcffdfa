namespace Aras.Server.Core
{
    /// <summary>
    /// Cache of the functions protected by a token.
    /// </summary>
    internal interface ICacheTokenProtectedFunctions
    {
    }
}
