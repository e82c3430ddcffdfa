namespace Aras.IOM.OAuth
{
    /// <summary>
    /// The server's own client registration at the OAuth server.
    /// </summary>
    public class OAuthClientConfiguration
    {
        public string ClientId { get; set; }

        public string ClientSecret { get; set; }
    }
}
