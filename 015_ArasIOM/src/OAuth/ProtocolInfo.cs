namespace Aras.IOM.OAuth
{
    /// <summary>
    /// The protocol of an OAuth server and the HTTP status it answers an expired token with.
    /// </summary>
    public class ProtocolInfo
    {
        public ProtocolInfo(ProtocolType protocolType)
        {
            ProtocolType = protocolType;
        }

        public ProtocolType ProtocolType { get; }

        public int UnauthorizedStatusCode => ProtocolType == ProtocolType.Rest498 ? 498 : 401;
    }
}
