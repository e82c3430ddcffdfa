using System.IO;
using System.Text;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.AspNetCore.Http;

namespace Aras.Server.Core
{
    /// <summary>
    /// An XML reply: GetResponse gives the document, EmitResponse writes it as UTF-8 text/xml to the
    /// response of the HttpContext passed as context. Subclasses change the headers through
    /// SetupResponseHeaders.
    /// </summary>
    internal class XMLResponse : IResponse
    {
        protected XmlDocument Response;

        /// <summary>
        /// The request context and the logger are taken for the signature the subclasses share; the
        /// plain XML reply uses neither.
        /// </summary>
        internal XMLResponse(XmlDocument response, IInnovatorContext innovatorContext, ICoreLogger logger)
        {
            Response = response;
        }

        public virtual object GetResponse(object context)
        {
            return Response;
        }

        public virtual void EmitResponse(object context)
        {
            var httpResponse = ((HttpContext)context).Response;
            SetupResponseHeaders(httpResponse);

            using (var buffer = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(buffer, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    Response.Save(writer);
                }

                WriteBody(httpResponse, buffer.ToArray());
            }
        }

        protected virtual void SetupResponseHeaders(HttpResponse resp)
        {
            resp.ContentType = "text/xml; charset=utf-8";
        }

        /// <summary>
        /// The server allows no synchronous writes to the body, so the bytes go out asynchronously
        /// and the call waits for them.
        /// </summary>
        protected static void WriteBody(HttpResponse resp, byte[] body)
        {
            resp.ContentLength = body.Length;
            resp.Body.WriteAsync(body, 0, body.Length).GetAwaiter().GetResult();
        }
    }
}
