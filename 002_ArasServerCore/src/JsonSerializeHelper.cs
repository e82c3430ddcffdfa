/*
 * Converts an XML node or a JObject to JSON text with Newtonsoft.Json. Output goes through a
 * StringWriter whose NewLine is set to CRLF, so indented output uses the same line breaks on every
 * platform.
 */
using System.IO;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;

namespace Aras.Server.Core
{
  internal static class JsonSerializeHelper
  {
    public static string SerializeXmlNode(XmlNode node, Formatting formatting, bool omitRootObject)
    {
      using (StringWriter sw = new StringWriter { NewLine = "\r\n" })
      {
        using (JsonTextWriter writer = new JsonTextWriter(sw) { Formatting = formatting })
        {
          // OmitRootObject drops the object named after the root element. For example,
          // <a><b>1</b></a> gives {"b":"1"} instead of {"a":{"b":"1"}}.
          XmlNodeConverter converter = new XmlNodeConverter() { OmitRootObject = omitRootObject };
          JsonSerializer jsonSerializer = new JsonSerializer()
          {
            Formatting = formatting
          };
          converter.WriteJson(
            writer,
            node,
            jsonSerializer);

          return sw.ToString();
        }
      }
    }
    /// <summary>
    /// Unlike the XML overload, formatting here defaults to indented when the caller gives none.
    /// </summary>
    public static string SerializeJObject(JObject jObject, Formatting formatting = Formatting.Indented)
    {
      using (StringWriter sw = new StringWriter { NewLine = "\r\n" })
      {
        using (JsonTextWriter writer = new JsonTextWriter(sw) { Formatting = formatting })
        {
          jObject.WriteTo(
            writer);

          return sw.ToString();
        }
      }
    }
  }
}
