using System.IO;
using System.Runtime.Serialization;

namespace Aras.Server.Agent
{
    /// <summary>
    /// Turns the data of an agent task into the byte body that the agent service receives.
    /// </summary>
    internal static class SerializationUtils
    {
        internal static byte[] Serialize(XmlObjectSerializer serializer, object data)
        {
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, data);
                return stream.ToArray();
            }
        }
    }
}
