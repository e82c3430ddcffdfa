/*
 * Shape of an OData response: status, content, charset, content type and headers.
 */
using System.Collections.Specialized;

namespace Aras.Server.Core.OData
{
    interface IODataResponse
    {
        string Charset { get; set; }
        NameValueCollection Headers { get; }
        string ResponseContent { get; set; }
        string ODataVersion { get; }
        int StatusCode { get; set; }
        string ContentType { get; }
        NameValueCollection GetResponseHeaders();

    }
}
