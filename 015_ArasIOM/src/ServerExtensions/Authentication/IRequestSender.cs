using System;
using System.IO;
using System.Net;

namespace Aras.IOM.ServerExtensions.Authentication
{
    /// <summary>
    /// Sends HTTP requests with the credentials of a connection.
    /// </summary>
    public interface IRequestSender
    {
        /// <summary>
        /// Sends a request made by createRequest, its body written by populateRequestStream (none
        /// when null). The request may be made and sent again, so createRequest makes a new one each
        /// time.
        /// </summary>
        WebResponse GetResponse(Func<WebRequest> createRequest, Action<Stream> populateRequestStream);
    }
}
