using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// The resource path of an OData request (the part of the URL after the service root), as
    /// segments, and the XPath of the addressed node in the server's response to it.
    /// </summary>
    internal static class ResourcePath
    {
        private const string MethodPrefix = "method.";

        /// <summary>
        /// Splits the path on '/' (percent-escapes decoded) and gives each segment its kind: a name
        /// starting with '$' is a system segment ($count, $value, $ref, $batch, $metadata),
        /// "method.Name" is a method call named Name, the first other segment is an item type and
        /// each following one is a property of the item addressed so far or one of its
        /// relationship types. For example "Part('1')/created_by_id/$ref" gives the item type
        /// Part with key 1, the property created_by_id and $ref.
        /// </summary>
        internal static ICollection<Segment> ParseResourcePath(string resourcePath, IODataMetadata metadata)
        {
            var segments = new List<Segment>();
            // The item type whose properties and relationships the next segment names; null after
            // a property that holds no item.
            string currentItemType = null;
            foreach (var rawSegment in (resourcePath ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                var segmentText = Uri.UnescapeDataString(rawSegment);
                Segment segment;
                if (segmentText.StartsWith("$", StringComparison.Ordinal))
                {
                    segment = new Segment(segmentText, SegmentType.SystemSegment);
                }
                else if (segmentText.StartsWith(MethodPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    segment = new Segment(segmentText.Substring(MethodPrefix.Length), SegmentType.Method);
                }
                else if (segments.Count == 0)
                {
                    segment = new Segment(segmentText, SegmentType.ItemType);
                    currentItemType = segment.SegmentName;
                }
                else
                {
                    segment = ParseNavigationSegment(segmentText, currentItemType, metadata, out currentItemType);
                }

                segments.Add(segment);
            }

            return segments;
        }

        /// <summary>
        /// XPath of the node the path addresses in the response: "//Result/Item" for the first item
        /// type, "/Relationships/Item" for a relationship type, "/name" for a property and "/Item"
        /// under a property that the path goes through. System and method segments add nothing,
        /// so $count, $value and $ref read the node of the segment before them.
        /// </summary>
        internal static string GetResultXpath(ICollection<Segment> segments)
        {
            var xPath = new StringBuilder("//Result");
            var segmentList = segments.ToList();
            for (int i = 0; i < segmentList.Count; i++)
            {
                var segment = segmentList[i];
                switch (segment.SegmentType)
                {
                    case SegmentType.ItemType:
                        xPath.Append(i == 0 ? "/Item" : "/Relationships/Item");
                        break;
                    case SegmentType.Property:
                        xPath.Append('/').Append(segment.SegmentName);
                        if (i < segmentList.Count - 1 && segmentList[i + 1].SegmentType != SegmentType.SystemSegment)
                        {
                            xPath.Append("/Item");
                        }
                        break;
                }
            }

            return xPath.ToString();
        }

        private static Segment ParseNavigationSegment(string segmentText, string currentItemType, IODataMetadata metadata, out string nextItemType)
        {
            var probe = new Segment(segmentText, SegmentType.Property);
            if (currentItemType != null)
            {
                if (metadata.GetPropertiesAndXPropertiesNamesForItemType(currentItemType).Contains(probe.SegmentName))
                {
                    nextItemType = metadata.GetTypeOfRelatedItem(currentItemType, probe.SegmentName);
                    return probe;
                }

                if (metadata.GetRelationshipsNamesForItemType(currentItemType).Contains(probe.SegmentName))
                {
                    nextItemType = probe.SegmentName;
                    return new Segment(segmentText, SegmentType.ItemType);
                }
            }

            throw new ItemNotFoundException(string.Format(CultureInfo.InvariantCulture,
                "The segment \"{0}\" of the resource path is neither a property nor a relationship of \"{1}\"", probe.SegmentName, currentItemType));
        }
    }
}
