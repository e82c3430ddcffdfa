/*
 * Exposes what was parsed from an OData request: URLs, headers, HTTP method, resource path and
 * segments, query options, preferences and upsert details.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
namespace Aras.Server.Core.OData
{
    interface IODataRules
    {
        string Charset { get; }
        MetadataLevel MetadataLevel { get; }
        IPreferences Preferences { get; }
        IQueryOptions QueryOptions { get; }
        NameValueCollection RequestHeaders { get; }
        HttpRequestMethod RequestHttpMethod { get; }
        Uri RequestUrl { get; }
        string ResourcePathString { get; }
        ICollection<Segment> ResourceSegments { get; }
        string ResultXPath { get; }
        Uri ServiceRootUrl { get; }
        /// <summary>
        /// Returns nothing, so an invalid content type can only be reported by throwing or by a
        /// side effect.
        /// </summary>
        void ValidateContentType(ContentType contentType);
        bool IsUpsertRequest { get; }
        UpsertType UpsertRequestType { get; }
        bool IEEE754Compatible { get; }
    }
}
