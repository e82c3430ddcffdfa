namespace Aras.IOM.OAuth
{
    public static class DiscoveryDocumentProviderExtensions
    {
        /// <summary>
        /// Waits for GetDiscoveryDocumentAsync, for callers that are not asynchronous.
        /// </summary>
        public static DiscoveryDocument GetDiscoveryDocument(this IDiscoveryDocumentProvider provider)
        {
            return provider.GetDiscoveryDocumentAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }
}
