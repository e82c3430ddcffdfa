namespace Aras.IOM.OAuth
{
    /// <summary>
    /// What a client needs from an OAuth server's discovery document.
    /// </summary>
    public class DiscoveryDocument
    {
        public DiscoveryDocument(string tokenEndpoint, ProtocolInfo protocolInfo)
        {
            TokenEndpoint = tokenEndpoint;
            ProtocolInfo = protocolInfo;
        }

        public string TokenEndpoint { get; }

        public ProtocolInfo ProtocolInfo { get; }

        public ProtocolType ProtocolType => ProtocolInfo.ProtocolType;
    }
}
