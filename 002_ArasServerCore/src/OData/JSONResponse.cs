/*
 * Builds an OData JSON response: the constructors set the body and status code on top of defaults
 * from the parameterless one, and the header members derive OData-Version and Content-Type from
 * the version, metadata level and IEEE754Compatible flag. An error response is made by serializing
 * the exception's message and the status code into a small error object.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text.Json;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// Represents OData JSON response
    /// </summary>
    class JSONResponse : IODataResponse
    {
        /// <summary>
        /// Every other constructor chains here first, so these defaults hold unless the calling
        /// constructor overwrites them afterwards: minimal metadata, version 4.0, status 200 and
        /// empty headers.
        /// </summary>
        internal JSONResponse()
        {
            MetadataLevel = MetadataLevel.Minimal;
            IEEE754Compatible = false;
            ODataVersion = "4.0";
            StatusCode = (int)HttpStatusCode.OK;
            Headers = new NameValueCollection();
        }

        /// <summary>
        /// Shorthand that passes false for IEEE754Compatible.
        /// </summary>
        internal JSONResponse(string responseContent, int statusCode) : this(responseContent, statusCode, false)
        {
        }

        internal JSONResponse(string responseContent, int statusCode, bool isIEEE754Compatible) : this()
        {
            ResponseContent = responseContent;
            StatusCode = statusCode;
            IEEE754Compatible = isIEEE754Compatible;
        }

        /// <summary>
        /// The statusCode argument goes both into the serialized error object and into StatusCode,
        /// so the two match at construction; only the exception's Message is carried into the body.
        /// </summary>
        public JSONResponse(Exception exception, int statusCode, bool isIEEE754Compatible = false) : this()
        {
            ResponseContent = GetResponseContent(exception, statusCode);
            StatusCode = statusCode;
            IEEE754Compatible = isIEEE754Compatible;
        }

        /// <summary>
        /// Response headers
        /// </summary>
        public NameValueCollection Headers { get; }

        /// <summary>
        /// Response string
        /// </summary>
        public string ResponseContent { get; set; }

        /// <summary>
        /// OData version of a response
        /// </summary>
        public string ODataVersion { get; }

        /// <summary>
        /// Response http status code
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// OData metatada for a response
        /// </summary>
        internal MetadataLevel MetadataLevel { get; set; }

        /// <summary>
        /// Indicates whether ieee754 is used for a response
        /// </summary>
        internal bool IEEE754Compatible { get; set; }

        /// <summary>
        /// Returns response headers
        /// </summary>
        /// <returns></returns>
        public NameValueCollection GetResponseHeaders()
        {
            // Builds a fresh collection, so Headers itself is not changed: the initializer first
            // copies every entry of Headers, then adds the two OData headers.
            // NameValueCollection.Add appends rather than replaces, so a Content-Type already in
            // Headers is combined with the computed one as a comma-separated value.
            return new NameValueCollection
            {
                Headers,
                { "OData-Version", ODataVersion },
                { "Content-Type", ContentType }
            };
        }

        public string Charset { get; set; }

        /// <summary>
        /// Returns content-type header value
        /// </summary>
        public string ContentType
        {
            get
            {
                var contentTypeHeader = "application/json";
                // The metadata level picks the odata.metadata parameter; a value outside these
                // three cases adds no parameter.
                switch (MetadataLevel)
                {
                    case MetadataLevel.None:
                        contentTypeHeader += ";odata.metadata=none";
                        break;
                    case MetadataLevel.Full:
                        contentTypeHeader += ";odata.metadata=full";
                        break;
                    case MetadataLevel.Minimal:
                        contentTypeHeader += ";odata.metadata=minimal";
                        break;
                }
                // The flag is always appended last; with the constructor defaults the result is
                // application/json;odata.metadata=minimal;IEEE754Compatible=false.
                contentTypeHeader += ";IEEE754Compatible=" + (IEEE754Compatible ? "true" : "false");
                return contentTypeHeader;
            }
        }

        /// <summary>
        /// Creates error response content
        /// </summary>
        /// <param name="exception">Exception that causes the error</param>
        /// <param name="statusCode">Status code of a response</param>
        /// <returns>Generated response</returns>
        private static string GetResponseContent(Exception exception, int statusCode)
        {
            // The camel-case policy gives the JSON member names a lower-case first letter.
            var serializeOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };

            var responseAsObject = new CwsErrorResponseRoot
            {
                Error = new CwsErrorResponse
                {
                    Code = statusCode,
                    Message = exception.Message
                }
            };

            // For status 404 and message "Not found", Error holds Code 404 and Message "Not
            // found", and System.Text.Json writes the whole object as one compact string.
            return JsonSerializer.Serialize(responseAsObject, serializeOptions);
        }
    }
}
