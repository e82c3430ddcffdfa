using System.Collections.Specialized;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// Represents an OData raw value response ($count, $value, an empty 204 or a redirect): plain
    /// text content with the OData version header.
    /// </summary>
    class TextResponse : IODataResponse
    {
        internal TextResponse(string responseContent, int statusCode)
        {
            ODataVersion = "4.0";
            Headers = new NameValueCollection();
            ResponseContent = responseContent;
            StatusCode = statusCode;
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

        public string Charset { get; set; }

        /// <summary>
        /// Returns content-type header value
        /// </summary>
        public string ContentType => "text/plain";

        /// <summary>
        /// Returns response headers: the response's own headers, the OData version and, when
        /// there is content, its content type.
        /// </summary>
        public NameValueCollection GetResponseHeaders()
        {
            var headers = new NameValueCollection
            {
                Headers,
                { "OData-Version", ODataVersion }
            };
            if (!string.IsNullOrEmpty(ResponseContent))
            {
                headers.Add("Content-Type", ContentType);
            }
            return headers;
        }
    }
}
