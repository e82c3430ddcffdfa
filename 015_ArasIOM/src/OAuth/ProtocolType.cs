namespace Aras.IOM.OAuth
{
    /// <summary>
    /// How the server tells a client that its access token is no longer accepted.
    /// </summary>
    public enum ProtocolType
    {
        /// <summary>
        /// HTTP 401 with a WWW-Authenticate header.
        /// </summary>
        Rest401,

        /// <summary>
        /// The custom HTTP status 498.
        /// </summary>
        Rest498
    }
}
