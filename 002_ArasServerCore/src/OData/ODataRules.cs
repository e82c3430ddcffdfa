/*
 * Turns one incoming HTTP request into the settings an OData handler reads: the resource path
 * relative to the service root, the method, content negotiation, preferences and parsed query
 * options. The constructor does its work in a fixed order. It validates the arguments, strips the
 * root path, parses the query string and rebuilds the root URL. It then reads the Accept, Prefer
 * and Accept-Charset headers, and only after that lets a $format option replace the Accept result.
 * Resource segments are parsed lazily through the metadata object, and ValidateContentType later
 * checks a response type against the MIME types collected here.
 */
using Aras.Server.Core.OData;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Aras.Server.Core.OData
{
    internal class ODataRules : IODataRules
    {
        /// <summary>
        /// Cache for ResourceSegments, null until that property is first read; the constructor
        /// reads it only for PATCH and PUT requests.
        /// </summary>
        public ICollection<Segment> resourceSegments;

        /// <summary>
        /// Kept for the lazy segment parse in ResourceSegments, which may run long after
        /// construction.
        /// </summary>
        internal IODataMetadata _metadata;

        internal ODataRules(
            Uri url,
            Uri serviceRoot,
            string httpMethod,
            NameValueCollection headers,
            NameValueCollection queryString,
            IODataMetadata metadata)
        {
            if (url == null)
            {
                throw new ArgumentNullException(nameof(url));
            }

            if (string.IsNullOrWhiteSpace(httpMethod))
            {
                throw new ArgumentNullException(nameof(httpMethod));
            }

            if (serviceRoot == null)
            {
                throw new ArgumentNullException(nameof(serviceRoot));
            }

            if (queryString == null)
            {
                throw new ArgumentNullException(nameof(queryString));
            }

            RequestHeaders = new NameValueCollection(headers);
            QueryOptions = OData.QueryOptions.Parse(queryString);
            RequestUrl = url;
            // Every case-insensitive match of the root path, used as a regular expression pattern,
            // is removed from the request path, e.g. /server/odata/Part with root path
            // /server/odata leaves /Part.
            ResourcePathString = Regex.Replace(RequestUrl.AbsolutePath, serviceRoot.AbsolutePath, string.Empty, RegexOptions.IgnoreCase);
            // The root is rebuilt from the request itself, so its scheme, host and port follow the
            // request URL rather than the serviceRoot argument. With an empty resource path the
            // request URL up to its path is used, without the query string.
            serviceRoot = !string.IsNullOrEmpty(ResourcePathString) ? new Uri(RequestUrl.GetLeftPart(UriPartial.Path).Replace(ResourcePathString, string.Empty)) : new Uri(RequestUrl.GetLeftPart(UriPartial.Path));
            // Matched against HttpRequestMethod names ignoring case, so patch and PATCH both
            // parse; a method with no matching name makes Enum.Parse throw ArgumentException.
            RequestHttpMethod = (HttpRequestMethod)Enum.Parse(typeof(HttpRequestMethod), httpMethod, true);
            _metadata = metadata;

            ServiceRootUrl = !serviceRoot.AbsoluteUri.EndsWith("/", StringComparison.OrdinalIgnoreCase) ? new Uri(serviceRoot + "/") : serviceRoot;
            // Set before the headers are read, so it stays Minimal unless an odata.metadata
            // parameter in Accept or $format names another level.
            MetadataLevel = MetadataLevel.Minimal;
            ProcessRequestHeaders(RequestHeaders);
            // Runs after the headers, so $format replaces the accepted types taken from Accept and
            // can overwrite metadata level, charset and IEEE754Compatible.
            if (queryString["$format"] != null)
            {
                // Bare json or xml, alone or before a semicolon, becomes a full MIME type:
                // json;odata.metadata=full turns into application/json;odata.metadata=full, and
                // other values pass through unchanged.
                ProcessAcceptHeader(Regex.Replace(queryString["$format"].Trim(), "^(json|xml)(?=;|$)", "application/$1", RegexOptions.IgnoreCase));
            }

            if (RequestHttpMethod == HttpRequestMethod.Patch || RequestHttpMethod == HttpRequestMethod.Put)
            {
                // Reading ResourceSegments first triggers the lazy parse, so the field used right
                // after is filled. Only a keyed item-type segment at the end of the path makes
                // PATCH or PUT an upsert; otherwise UpsertRequestType keeps its default.
                if (ResourceSegments.Count > 0 && resourceSegments.Last().SegmentType == SegmentType.ItemType && resourceSegments.Last().HasKey)
                {
                    // The header must be exactly *; any other value, or no header, gives
                    // InsertOrUpdate.
                    if (string.Equals("*", RequestHeaders["If-None-Match"], StringComparison.Ordinal))
                    {
                        UpsertRequestType = UpsertType.InsertOnly;
                    }
                    else
                    {
                        UpsertRequestType = UpsertType.InsertOrUpdate;
                    }
                }
            }
        }

        public MetadataLevel MetadataLevel { get; private set; }

        public IPreferences Preferences { get; private set; }

        public NameValueCollection RequestHeaders { get; }

        public HttpRequestMethod RequestHttpMethod { get; }

        public Uri RequestUrl { get; }

        public string ResourcePathString { get; }

        public ICollection<Segment> ResourceSegments
        {
            get
            {
                // Parsed on first read and cached in resourceSegments, so later reads reuse that
                // collection.
                return resourceSegments ?? (resourceSegments = ResourcePath.ParseResourcePath(ResourcePathString, _metadata));
            }
        }

        public string ResultXPath
        {
            get
            {
                // Recomputed from the segments on every read.
                return ResourcePath.GetResultXpath(ResourceSegments);
            }
        }

        public Uri ServiceRootUrl { get; }

        public string Charset { get; private set; }

        internal void ProcessAcceptHeader(string acceptHeaderContent)
        {
            if (!string.IsNullOrWhiteSpace(acceptHeaderContent))
            {
                string[] supportedContentTypes = new string[] { "application/json", "application/xml", "*/*" };
                List<string> acceptsContentTypes = new List<string>();
                foreach (string contentType in acceptHeaderContent.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] middleware = contentType.Split(';', StringSplitOptions.RemoveEmptyEntries);
                    string mimeType = middleware[0].Trim();
                    if (supportedContentTypes.Contains(mimeType, StringComparer.OrdinalIgnoreCase))
                    {
                        acceptsContentTypes.Add(mimeType);
                        for (int i = 1; i < middleware.Length; i++)
                        {
                            string[] contentTypeContent = middleware[i].Split('=', StringSplitOptions.RemoveEmptyEntries);
                            string paramName = contentTypeContent[0].Trim();
                            if (paramName.Equals("odata.metadata", StringComparison.OrdinalIgnoreCase))
                            {
                                MetadataLevel = (MetadataLevel)Enum.Parse(typeof(MetadataLevel), contentTypeContent[1].Trim(), true);
                            }
                            else if (paramName.Equals("charset", StringComparison.OrdinalIgnoreCase))
                            {
                                Charset = contentTypeContent[1].Trim();
                            }
                            else if (paramName.Equals("IEEE754Compatible", StringComparison.OrdinalIgnoreCase))
                            {
                                IEEE754Compatible = string.Equals("true", contentTypeContent[1].Trim(), StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }
                }

                _acceptsContentTypes = acceptsContentTypes.ToArray();
            }
            else
            {
                _acceptsContentTypes = new string[] { "*/*" };
            }
        }

        /// <summary>
        /// Accept-Charset is read after Accept, so it overrides a charset parameter from the Accept
        /// header.
        /// </summary>
        internal void ProcessRequestHeaders(NameValueCollection headers)
        {
            ProcessAcceptHeader(headers["Accept"]);
            Preferences = new Preferences(headers["Prefer"]);
            if (!string.IsNullOrWhiteSpace(headers["Accept-Charset"]))
            {
                Charset = headers["Accept-Charset"];
            }
        }

        public IQueryOptions QueryOptions { get; }
        public void ValidateContentType(ContentType contentType)
        {
            if (!_acceptsContentTypes.Contains("*/*"))
            {
                string str = "application/" + contentType.ToString();
                if (!_acceptsContentTypes.Contains(str, StringComparer.OrdinalIgnoreCase))
                {
                    throw new FormatException(string.Format(CultureInfo.InvariantCulture, "A supported MIME type could not be found that matches the acceptable MIME types for the request. The supported type '{0}' do not match any of the acceptable MIME types", str));
                }
            }
        }

        /// <summary>
        /// Set by each ProcessAcceptHeader call, which the constructor always makes through
        /// ProcessRequestHeaders, and replaced as a whole by a later call.
        /// </summary>
        private string[] _acceptsContentTypes;

        public bool IsUpsertRequest
        {
            get { return UpsertRequestType != UpsertType.None; }
        }

        /// <summary>
        /// Assigned only in the constructor; IsUpsertRequest compares it with UpsertType.None.
        /// </summary>
        public UpsertType UpsertRequestType { get; }

        public bool IEEE754Compatible { get; private set; }
    }
}
