/*
 * Wraps the assembled multipart body of a batch as an OData response. The constructor fixes status
 * 200, OData version 4.0 and a multipart/mixed content type that names the boundary between the
 * parts, and GetResponseHeaders merges any extra headers with these two.
 */
using System.Collections.Specialized;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// The multipart/mixed response of a $batch request.
    /// </summary>
    internal class BatchResponse : IODataResponse
    {
        internal BatchResponse(string responseContent, string boundary)
        {
            ResponseContent = responseContent;
            ContentType = "multipart/mixed; boundary=" + boundary;
            StatusCode = 200;
            ODataVersion = "4.0";
            Headers = new NameValueCollection();
        }

        public string Charset { get; set; }

        public NameValueCollection Headers { get; }

        public string ResponseContent { get; set; }

        public string ODataVersion { get; }

        public int StatusCode { get; set; }

        public string ContentType { get; }

        public NameValueCollection GetResponseHeaders()
        {
            // Headers is copied in first and the two fixed headers are added after it, so a
            // same-named entry already in Headers has its value joined with the fixed one rather
            // than replaced.
            return new NameValueCollection
            {
                Headers,
                { "OData-Version", ODataVersion },
                { "Content-Type", ContentType }
            };
        }
    }
}
