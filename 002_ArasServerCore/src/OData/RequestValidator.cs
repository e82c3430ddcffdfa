using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.WebUtilities;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// Checks an OData request against the URL conventions and headers of OData 4.0 before it is
    /// turned into AML. A violation throws ArgumentException, which the controller answers with
    /// 400 Bad Request.
    /// </summary>
    internal static class RequestValidator
    {
        private static readonly Version SupportedODataVersion = new Version(4, 0);

        /// <summary>
        /// Every request of a changeset changes data (no GET) and carries a Content-ID, by which
        /// its result is matched back.
        /// </summary>
        internal static void ValidateBatchWithChangeset(IBatchRequestPart part)
        {
            if (!part.Changesets.Any())
            {
                throw new ArgumentException("The changeset of the batch request is empty");
            }

            foreach (var changeset in part.Changesets)
            {
                if (string.Equals(changeset.RequestData.Method, "GET", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("A changeset of the batch request must not contain a GET request");
                }

                if (string.IsNullOrEmpty(changeset.ContentId))
                {
                    throw new ArgumentException("Each request of a changeset must have a Content-ID header");
                }
            }
        }

        /// <summary>
        /// $batch and $metadata stand alone; a system segment or a method call ends the path; a key
        /// follows only an item type; navigation goes through a single entity, not a collection.
        /// </summary>
        internal static void ValidateCanonicalUrl(IODataRules oDataRules)
        {
            var segments = oDataRules.ResourceSegments.ToList();
            for (int i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];
                var isLast = i == segments.Count - 1;
                if (segment.HasKey && segment.SegmentType != SegmentType.ItemType)
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The segment \"{0}\" of the resource path can not have a key", segment.SegmentName));
                }

                if ((segment.SegmentName.Equals("$batch", StringComparison.OrdinalIgnoreCase) || segment.SegmentName.Equals("$metadata", StringComparison.OrdinalIgnoreCase))
                    && segments.Count > 1)
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The segment \"{0}\" must be the only segment of the resource path", segment.SegmentName));
                }

                if (!isLast && (segment.SegmentType == SegmentType.SystemSegment || segment.SegmentType == SegmentType.Method))
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The segment \"{0}\" must be the last segment of the resource path", segment.SegmentName));
                }

                if (!isLast && segment.SegmentType == SegmentType.ItemType && !segment.HasKey
                    && (segments[i + 1].SegmentType == SegmentType.ItemType || segments[i + 1].SegmentType == SegmentType.Property))
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The segment \"{0}\" addresses a collection; a key is required to navigate from it", segment.SegmentName));
                }
            }
        }

        /// <summary>
        /// The return preference (return=minimal or return=representation) applies to requests
        /// that change data; a GET must not carry it.
        /// </summary>
        internal static void ValidatePreferReturnValue(IODataRules oDataRules)
        {
            var prefer = oDataRules.RequestHeaders["Prefer"];
            if (oDataRules.RequestHttpMethod == HttpRequestMethod.Get && !string.IsNullOrWhiteSpace(prefer)
                && prefer.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Any(preference => preference.Split('=')[0].Trim().Equals("return", StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("The 'return' preference is not allowed in a GET request");
            }
        }

        /// <summary>
        /// The HTTP method fits what the path addresses: POST to a collection or a method, PUT,
        /// PATCH and DELETE to a single entity or a property, $count and $metadata only read,
        /// $batch only POST, $value read or replaced, a method called by GET or POST.
        /// </summary>
        internal static void ValidateCompatibilityOfUrlAndRequestMethod(IODataRules oDataRules)
        {
            var method = oDataRules.RequestHttpMethod;
            if (method == HttpRequestMethod.None || oDataRules.ResourceSegments.Count == 0)
            {
                return;
            }

            var lastSegment = oDataRules.ResourceSegments.Last();
            bool allowed;
            switch (lastSegment.SegmentType)
            {
                case SegmentType.ItemType:
                    allowed = lastSegment.HasKey
                        ? method != HttpRequestMethod.Post
                        : method == HttpRequestMethod.Get || method == HttpRequestMethod.Post;
                    break;
                case SegmentType.Property:
                    allowed = method != HttpRequestMethod.Post;
                    break;
                case SegmentType.Method:
                    allowed = method == HttpRequestMethod.Get || method == HttpRequestMethod.Post;
                    break;
                default:
                    var name = lastSegment.SegmentName;
                    if (name.Equals("$batch", StringComparison.OrdinalIgnoreCase))
                    {
                        allowed = method == HttpRequestMethod.Post;
                    }
                    else if (name.Equals("$value", StringComparison.OrdinalIgnoreCase))
                    {
                        allowed = method == HttpRequestMethod.Get || method == HttpRequestMethod.Put;
                    }
                    else if (name.Equals("$ref", StringComparison.OrdinalIgnoreCase))
                    {
                        allowed = method != HttpRequestMethod.Patch;
                    }
                    else
                    {
                        allowed = method == HttpRequestMethod.Get;
                    }
                    break;
            }

            if (!allowed)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The HTTP method \"{0}\" is not allowed for the resource \"{1}\"",
                    method.ToString().ToUpperInvariant(), oDataRules.ResourcePathString));
            }
        }

        /// <summary>
        /// A query option is given at most once, as OData requires of system query options; the
        /// parsed collection would otherwise join the values with commas.
        /// </summary>
        internal static void PreValidateQueryString(NameValueCollection queryOptions, Uri requestUrl)
        {
            var repeated = QueryHelpers.ParseQuery(requestUrl.Query)
                .GroupBy(option => option.Key, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Sum(option => option.Value.Count) > 1);
            if (repeated != null)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The query option \"{0}\" is given more than once", repeated.Key));
            }

        }

        /// <summary>
        /// The service answers in OData 4.0; a client whose OData-MaxVersion is lower can not take
        /// the answer.
        /// </summary>
        internal static void ValidateODataMaxVersion(IODataRules oDataRules)
        {
            var maxVersion = oDataRules.RequestHeaders["OData-MaxVersion"];
            if (string.IsNullOrWhiteSpace(maxVersion))
            {
                return;
            }

            if (!Version.TryParse(maxVersion.Trim(), out var version) || version < SupportedODataVersion)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                    "The OData-MaxVersion \"{0}\" is not supported; the service answers in OData {1}", maxVersion, SupportedODataVersion));
            }
        }

        /// <summary>
        /// Each property of $select (other than * and xp-*) is a property or xProperty of the item
        /// type that the path addresses.
        /// </summary>
        internal static void ValidateSelectStatement(IODataRules oDataRules, IODataMetadata metadata)
        {
            var itemTypeName = GetAddressedItemTypeName(oDataRules, metadata);
            if (itemTypeName == null)
            {
                return;
            }

            var propertyNames = metadata.GetPropertiesAndXPropertiesNamesForItemType(itemTypeName);
            var select = oDataRules.QueryOptions.Select;
            foreach (var property in select.SelectProperties)
            {
                if (property.Name == "*" || property.Name == "xp-*")
                {
                    continue;
                }

                if (!propertyNames.Contains(property.Name))
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                        "Could not find a property named \"{0}\" on type \"{1}\"", property.Name, itemTypeName));
                }
            }
        }

        /// <summary>
        /// The item type of the last segment, or the type an item property holds; null when the
        /// path ends in a method, a system segment or a property that holds no item.
        /// </summary>
        private static string GetAddressedItemTypeName(IODataRules oDataRules, IODataMetadata metadata)
        {
            var segments = oDataRules.ResourceSegments.ToList();
            if (segments.Count == 0)
            {
                return null;
            }

            var lastSegment = segments[segments.Count - 1];
            if (lastSegment.SegmentType == SegmentType.ItemType)
            {
                return lastSegment.SegmentName;
            }

            if (lastSegment.SegmentType != SegmentType.Property)
            {
                return null;
            }

            string itemTypeName = null;
            foreach (var segment in segments.Take(segments.Count - 1))
            {
                itemTypeName = segment.SegmentType == SegmentType.ItemType
                    ? segment.SegmentName
                    : metadata.GetTypeOfRelatedItem(itemTypeName, segment.SegmentName);
            }

            var relatedItemType = itemTypeName == null ? null : metadata.GetTypeOfRelatedItem(itemTypeName, lastSegment.SegmentName);
            return string.IsNullOrEmpty(relatedItemType) ? null : relatedItemType;
        }
    }
}
