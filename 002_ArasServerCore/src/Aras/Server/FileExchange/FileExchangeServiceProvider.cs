namespace Aras.Server.FileExchange
{
    /// <summary>
    /// File Exchange service provider
    /// </summary>
    public enum FileExchangeServiceProvider
    {
        /// <summary>The file exchange service that is running on the same Innovator server.</summary>
        SameService = 0, // should be the first option
    }
}
