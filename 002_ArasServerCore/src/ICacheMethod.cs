namespace Aras.Server.Core
{
    /// <summary>
    /// Cached server method definitions.
    /// </summary>
    internal interface ICacheMethod
    {
        /// <summary>
        /// An empty id returns null, but an id with no method found throws ItemNotFoundException.
        /// </summary>
        CacheMethodInfo GetMethodInfo(string methodId);

        /// <summary>
        /// Unlike GetMethodInfo, an unknown name returns null rather than throwing.
        /// </summary>
        string GetMethodIdByName(string name);
    }
}
