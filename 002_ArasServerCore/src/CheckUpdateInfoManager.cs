/*
 * Builds the request document for an update check. The server info from the provider is wrapped in
 * a payload with a fixed version of 1.0 and serialized to an XML string. That string is passed to
 * the encryptor, and the encryptor's output is parsed back into an XmlDocument. The encryptor must
 * therefore return well-formed XML.
 */
using System.IO;
using System.Xml;

namespace Aras.Server.Core
{
    internal class CheckUpdateInfoManager : ICheckUpdateInfoManager
    {
        private readonly IServerInfoProvider _serverInfoProvider;
        private readonly ICheckUpdateInfoPayloadSerializer _xmlCheckUpdateInfoPayloadSerializer;
        private readonly IPayloadEncryptor _payloadEncryptor;

        public CheckUpdateInfoManager(IServerInfoProvider serverInfoProvider, ICheckUpdateInfoPayloadSerializer xmlUpdateInfoPayloadSerializer, IPayloadEncryptor payloadEncryptor)
        {
            _serverInfoProvider = serverInfoProvider;
            _xmlCheckUpdateInfoPayloadSerializer = xmlUpdateInfoPayloadSerializer;
            _payloadEncryptor = payloadEncryptor;
        }
        public XmlDocument GetCheckUpdateInfo()
        {
            var result = new XmlDocument();

            var payload = new CheckUpdateInfoPayload(_serverInfoProvider.GetServerInfo());
            var xmlPayload = _xmlCheckUpdateInfoPayloadSerializer.Serialize(payload);
            var encryptedPayload = _payloadEncryptor.Encrypt(xmlPayload);
            using (var sr = new StringReader(encryptedPayload))
            using (var reader = new XmlTextReader(sr) { DtdProcessing = DtdProcessing.Prohibit })
            {
                // Load throws XmlException if the encrypted text is not well-formed XML. Because
                // DTD processing is prohibited, a DOCTYPE in it also fails.
                result.Load(reader);
            }

            return result;
        }
    }

    internal class CheckUpdateInfoPayload {

        internal CheckUpdateInfoPayload(ServerInfo serverInfo)
        {
            // The serializer writes this as the Payload element's Version attribute, giving "1.0".
            Version = new System.Version(1, 0);
            ServerInfo = serverInfo;
        }

        internal System.Version Version { get; }
        internal ServerInfo ServerInfo { get; }
    }
}
