namespace Aras.Server.Core
{
    /// <summary>
    /// Cache of the functions protected by a token.
    /// </summary>
    internal interface ICacheTokenProtectedFunctions
    {
        /// <summary>
        /// The cached token value; null when no token info exists.
        /// </summary>
        string GetFunctionProtectionToken();
    }
}
