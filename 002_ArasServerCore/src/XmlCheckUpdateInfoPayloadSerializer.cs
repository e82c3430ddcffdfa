/*
 * Wraps serialized server info in a Payload root whose Version attribute comes from the payload,
 * giving <Payload Version="1.0"> for version 1.0. The server info string is inserted as returned,
 * without escaping.
 */
using System.Text;

namespace Aras.Server.Core
{
    internal class XmlCheckUpdateInfoPayloadSerializer : ICheckUpdateInfoPayloadSerializer
    {
        private readonly IServerInfoSerializer _serverInfoSerializer;

        public XmlCheckUpdateInfoPayloadSerializer(IServerInfoSerializer serverInfoSerializer)
            {
            _serverInfoSerializer = serverInfoSerializer;
            }

        public string Serialize(CheckUpdateInfoPayload payload)
        {
            var result = new StringBuilder($"<Payload Version=\"{payload.Version}\">");
            result.Append(_serverInfoSerializer.Serialize(payload.ServerInfo));
            result.Append("</Payload>");
            return result.ToString();
        }
    }
}
