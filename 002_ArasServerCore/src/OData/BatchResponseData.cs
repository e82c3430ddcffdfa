using System.Collections.Specialized;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// The answer to a batch part; a StatusCode of 0 means the part was not run.
    /// </summary>
    internal class BatchResponseData
    {
        public int StatusCode { get; set; }

        public string ResponseContent { get; set; }

        public NameValueCollection Headers { get; set; } = new NameValueCollection();

        public bool ContainsError { get; set; }
    }
}
