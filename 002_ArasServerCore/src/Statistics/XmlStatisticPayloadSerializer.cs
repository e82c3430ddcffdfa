/*
 * Builds the payload XML by joining three fragments inside a Payload element: the server
 * information from the injected serializer, a DatabaseInfo element built here, and the statistic
 * tree from the statistic serializer.
 */
using System.Xml.Linq;

namespace Aras.Server.Core.Statistics
{
    /// <summary>
    /// The statistic payload serializer that is used to serialize the payload into an <see cref="string"/> (XML).
    /// </summary>
    internal class XmlStatisticPayloadSerializer : IStatisticPayloadSerializer
    {
        private readonly IStatisticSerializer _statisticSerializer;
        private readonly IServerInfoSerializer _serverInfoSerializer;

        /// <summary>
        /// Initializes a new instance of <see cref="XmlStatisticPayloadSerializer"/>.
        /// </summary>
        /// <param name="statisticSerializer">The statistic serializer.</param>
        /// <param name="serverInfoSerializer">The server information serializer.</param>
        public XmlStatisticPayloadSerializer(
            IStatisticSerializer statisticSerializer,
            IServerInfoSerializer serverInfoSerializer)
        {
            this._statisticSerializer = statisticSerializer;
            this._serverInfoSerializer = serverInfoSerializer;
        }

        /// <inheritdoc/>
        public string Serialize(StatisticPayload payload)
        {
            string statisticsInfo = this._serverInfoSerializer.Serialize(payload.ServerInfo);
            string databaseInfo = SerializeDatabaseInfo(payload.DatabaseInfo);
            string statistics = this._statisticSerializer.Serialize(payload.StatisticElement);

            // Version formats as major.minor, giving Version="1.1" for payloads built by
            // StatisticPayload. The fragments are appended as strings without parsing, so the
            // result is well-formed only if each serializer returns well-formed XML.
            var xmlString = new System.Text.StringBuilder($"<Payload Version=\"{payload.Version}\">");
            xmlString.Append(statisticsInfo);
            xmlString.Append(databaseInfo);
            xmlString.Append(statistics);
            xmlString.Append("</Payload>");

            return xmlString.ToString();
        }

        /// <summary>
        /// XElement escapes the index and hash values and yields
        /// &lt;DatabaseInfo&gt;&lt;DatabaseIndex&gt;…&lt;/DatabaseIndex&gt;&lt;DatabaseIdHash&gt;…&lt;/DatabaseIdHash&gt;&lt;/DatabaseInfo&gt;,
        /// which is placed between the server information and the statistics.
        /// </summary>
        private static string SerializeDatabaseInfo(DatabaseInfo databaseInfo)
        {
            var databaseInfoElement = new XElement("DatabaseInfo");
            var databaseIndexElement = new XElement("DatabaseIndex", databaseInfo.DatabaseIndex);
            var databaseIdHashElement = new XElement("DatabaseIdHash", databaseInfo.DatabaseIdHash);

            databaseInfoElement.Add(databaseIndexElement);
            databaseInfoElement.Add(databaseIdHashElement);

            return databaseInfoElement.ToString();
        }
    }
}
