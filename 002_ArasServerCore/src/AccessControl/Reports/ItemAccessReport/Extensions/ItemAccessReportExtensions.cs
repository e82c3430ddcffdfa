/*
 * Helpers for the item access report. One serializes a report with DataContractSerializer into a
 * memory stream and loads the resulting XML into a caller-supplied XmlDocument. The other builds a
 * report Identity from an item's property value and that property's keyed_name and type
 * attributes.
 */
using System.IO;
using System.Xml;
using System.Runtime.Serialization;

using Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Models;

using Aras.IOM;

namespace Aras.Server.Core.AccessControl.Reports.ItemAccessReport.Extensions
{
    internal static class ItemAccessReportExtensions
    {
        internal static void SerializeToXmlDocument(this Models.ItemAccessReport report, XmlDocument document)
        {
            var serializer = new DataContractSerializer(report.GetType());
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream))
                {
                    serializer.WriteObject(writer, report);
                    // Flushing pushes all buffered XML into the stream, and rewinding lets the
                    // reader start at its beginning. Without both, the document would load
                    // incomplete or empty input.
                    writer.Flush();
                    stream.Position = 0;

                    using (XmlReader textReader = XmlReader.Create(stream))
                    {
                        document.Load(textReader);
                    }
                }
            }
        }

        internal static Models.Identity GetReportIdentity(this Item item, string identityPropertyName)
        {
            return new Models.Identity
            {
                Id = item.getProperty(identityPropertyName),
                Name = item.getPropertyAttribute(identityPropertyName, "keyed_name"),
                Type = item.getPropertyAttribute(identityPropertyName, "type"),
            };
        }
    }
}
