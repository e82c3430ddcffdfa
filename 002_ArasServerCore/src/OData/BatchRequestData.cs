using System;
using System.Collections.Specialized;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// The HTTP request that a batch part carries.
    /// </summary>
    internal class BatchRequestData
    {
        public string Method { get; set; }

        public Uri RequestUri { get; set; }

        public NameValueCollection Headers { get; set; } = new NameValueCollection();

        public string RequestBody { get; set; } = string.Empty;
    }
}
