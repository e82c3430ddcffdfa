/*
 * Parses an OData $batch multipart/mixed body into request parts and later writes the answered
 * parts back as a multipart/mixed response. Parse splits the body on its boundary. Each part is
 * either a nested changeset, whose inner parts are parsed one level deep, or a single
 * application/http message. ParseHttpPart peels off two header blocks: the MIME headers first,
 * then the request line with its HTTP headers. GetODataResponse reads the ResponseData each part
 * carries when it is called and skips parts whose status code is 0. Input line ends are read as
 * LF, while the response is written with CRLF.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// Reads an OData $batch request body (multipart/mixed: application/http parts, and nested
    /// multipart/mixed changesets of application/http parts) and writes the batch response in the
    /// same form.
    /// </summary>
    internal class BatchRequest : IBatchRequest
    {
        /// <summary>
        /// Kept in body order; GetODataResponse writes the answers in this same order.
        /// </summary>
        private readonly List<IBatchRequestPart> _requestParts;

        private BatchRequest(List<IBatchRequestPart> requestParts)
        {
            _requestParts = requestParts;
        }

        public IEnumerable<IBatchRequestPart> RequestParts => _requestParts;

        /// <summary>
        /// A request line with a relative target is resolved against its Host header (http).
        /// </summary>
        /// <exception cref="ArgumentException">The content type has no boundary, or a part is malformed.</exception>
        internal static IBatchRequest Parse(string requestBody, string contentType)
        {
            // Throws ArgumentException before any splitting when the content type has no boundary.
            // A null body then yields no parts.
            var boundary = GetBoundary(contentType);
            var parts = new List<IBatchRequestPart>();
            foreach (var mimePart in SplitMultipart(requestBody ?? string.Empty, boundary))
            {
                SplitHeadersAndContent(mimePart, out var mimeHeaders, out var content);
                var partContentType = mimeHeaders["Content-Type"] ?? string.Empty;
                // Only one level of nesting is read: each part of a changeset is parsed as an HTTP
                // request and is never checked for a further multipart. The changeset part takes
                // its Content-ID from its own MIME headers and has no request data.
                if (partContentType.StartsWith("multipart/mixed", StringComparison.OrdinalIgnoreCase))
                {
                    var changesets = SplitMultipart(content, GetBoundary(partContentType))
                        .Select(changesetPart => ParseHttpPart(changesetPart))
                        .ToList();
                    parts.Add(new BatchRequestPart(mimeHeaders["Content-ID"], null, changesets));
                }
                else
                {
                    // The whole MIME part is passed in, because ParseHttpPart strips the MIME
                    // headers itself.
                    parts.Add(ParseHttpPart(mimePart));
                }
            }

            return new BatchRequest(parts);
        }

        public IODataResponse GetODataResponse(bool continueOnError)
        {
            // A new GUID in "D" form makes each response boundary unique, so it cannot clash with
            // the request's boundary.
            var boundary = "batchresponse_" + Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture);
            var builder = new StringBuilder();
            foreach (var part in _requestParts)
            {
                // True for a changeset with no status of its own whose requests all have one.
                // Any() is needed because All() is true on an empty list. For example, a changeset
                // of two requests where one still has status 0 is not answered.
                var changesetAnswered = part.ContainsChangesets && part.ResponseData.StatusCode == 0
                    && part.Changesets.Any() && part.Changesets.All(changeset => changeset.ResponseData.StatusCode != 0);
                // A part with neither a status nor a fully answered changeset gets no entry in the
                // response.
                if (part.ResponseData.StatusCode == 0 && !changesetAnswered)
                {
                    continue;
                }

                builder.Append("--").Append(boundary).Append("\r\n");
                if (changesetAnswered)
                {
                    // A changeset that was applied answers each of its requests in a nested
                    // multipart; a failed one answers once, with the error of the whole changeset.
                    var changesetBoundary = "changesetresponse_" + Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture);
                    builder.Append("Content-Type: multipart/mixed; boundary=").Append(changesetBoundary).Append("\r\n\r\n");
                    foreach (var changeset in part.Changesets)
                    {
                        builder.Append("--").Append(changesetBoundary).Append("\r\n");
                        AppendHttpResponse(builder, changeset);
                    }

                    // This close delimiter ends the nested multipart before the next outer
                    // delimiter.
                    builder.Append("--").Append(changesetBoundary).Append("--\r\n");
                }
                else
                {
                    AppendHttpResponse(builder, part);
                }
            }

            // Written even when every part was skipped, giving a body with only the close
            // delimiter.
            builder.Append("--").Append(boundary).Append("--\r\n");
            var response = new BatchResponse(builder.ToString(), boundary);
            if (continueOnError)
            {
                // Added only when the caller asks for continue-on-error.
                response.Headers.Add("Preference-Applied", "odata.continue-on-error");
            }

            return response;
        }

        private static void AppendHttpResponse(StringBuilder builder, IBatchRequestPart part)
        {
            builder.Append("Content-Type: application/http\r\n");
            builder.Append("Content-Transfer-Encoding: binary\r\n");
            // Echoing the request's Content-ID lets the client match each answer to its request.
            if (!string.IsNullOrEmpty(part.ContentId))
            {
                builder.Append("Content-ID: ").Append(part.ContentId).Append("\r\n");
            }

            builder.Append("\r\n");
            var response = part.ResponseData;
            // The status line always names HTTP/1.1, whatever version the request line gave.
            builder.AppendFormat(CultureInfo.InvariantCulture, "HTTP/1.1 {0} {1}\r\n", response.StatusCode, ReasonPhrases.GetReasonPhrase(response.StatusCode));
            if (response.Headers != null)
            {
                // Enumerating a NameValueCollection yields its keys, and the indexer joins several
                // values of one key with commas.
                foreach (string name in response.Headers)
                {
                    builder.Append(name).Append(": ").Append(response.Headers[name]).Append("\r\n");
                }
            }

            // The blank line separating headers from content is written even when there is no
            // content.
            builder.Append("\r\n");
            if (!string.IsNullOrEmpty(response.ResponseContent))
            {
                builder.Append(response.ResponseContent).Append("\r\n");
            }
        }

        private static IBatchRequestPart ParseHttpPart(string mimePart)
        {
            SplitHeadersAndContent(mimePart, out var mimeHeaders, out var httpMessage);
            SplitHeadersAndContent(httpMessage, out var requestHeaders, out var requestBody, out var requestLine);
            // "GET Part HTTP/1.1" gives the method "GET" and the target "Part"; the version token
            // is not read.
            var requestLineParts = (requestLine ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (requestLineParts.Length < 2)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid request line \"{0}\" in the batch request", requestLine));
            }

            // A target such as "/server/odata/Part" would read as an absolute file URI on Unix, so
            // only http(s) URLs count as absolute.
            if (!Uri.TryCreate(requestLineParts[1], UriKind.Absolute, out var requestUri)
                || (requestUri.Scheme != Uri.UriSchemeHttp && requestUri.Scheme != Uri.UriSchemeHttps))
            {
                requestUri = new Uri(new Uri("http://" + requestHeaders["Host"]), requestLineParts[1]);
            }

            var requestData = new BatchRequestData
            {
                Method = requestLineParts[0],
                RequestUri = requestUri,
                Headers = requestHeaders,
                RequestBody = requestBody
            };
            // The MIME part's Content-ID wins over one among the HTTP headers.
            return new BatchRequestPart(mimeHeaders["Content-ID"] ?? requestHeaders["Content-ID"], requestData, null);
        }

        private static string GetBoundary(string contentType)
        {
            // For example, "multipart/mixed; boundary=\"batch_36\"" gives batch_36: the name is
            // matched case-insensitively, quotes are trimmed, and the first boundary parameter
            // wins.
            var boundary = (contentType ?? string.Empty).Split(';')
                .Select(parameter => parameter.Trim())
                .Where(parameter => parameter.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
                .Select(parameter => parameter.Substring("boundary=".Length).Trim('"'))
                .FirstOrDefault();
            if (string.IsNullOrEmpty(boundary))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The content type \"{0}\" of the batch request has no boundary", contentType));
            }

            return boundary;
        }

        /// <summary>
        /// The parts between the delimiter lines of a multipart body; the preamble and what
        /// follows the close delimiter are dropped. Line ends are read as LF.
        /// </summary>
        private static IEnumerable<string> SplitMultipart(string body, string boundary)
        {
            var delimiter = "--" + boundary;
            // CRLF is turned into LF first, so CRLF and bare-LF bodies split the same way.
            var lines = body.Replace("\r\n", "\n").Split('\n');
            StringBuilder current = null;
            foreach (var line in lines)
            {
                // Trailing whitespace is trimmed only to match delimiters; content lines are kept
                // as they stand.
                var trimmed = line.TrimEnd();
                if (trimmed == delimiter || trimmed == delimiter + "--")
                {
                    if (current != null)
                    {
                        yield return current.ToString();
                    }

                    // A close delimiter ends the enumeration, after the part before it has been
                    // yielded.
                    if (trimmed != delimiter)
                    {
                        yield break;
                    }

                    // Lines before the first delimiter fall into no builder, which is how the
                    // preamble is dropped.
                    current = new StringBuilder();
                }
                else if (current != null)
                {
                    // Each part ends with "\n", which SplitHeadersAndContent trims from the
                    // content.
                    current.Append(line).Append('\n');
                }
            }
        }

        private static void SplitHeadersAndContent(string text, out NameValueCollection headers, out string content)
        {
            SplitHeadersAndContent(text, out headers, out content, out _, false);
        }

        private static void SplitHeadersAndContent(string text, out NameValueCollection headers, out string content, out string firstLine)
        {
            SplitHeadersAndContent(text, out headers, out content, out firstLine, true);
        }

        /// <summary>
        /// Headers run up to the first empty line; the content is the rest without its last line
        /// end. With hasFirstLine the first non-empty line (the request line) precedes the headers.
        /// </summary>
        private static void SplitHeadersAndContent(string text, out NameValueCollection headers, out string content, out string firstLine, bool hasFirstLine)
        {
            headers = new NameValueCollection();
            firstLine = null;
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var index = 0;
            if (hasFirstLine)
            {
                while (index < lines.Length && lines[index].Trim().Length == 0)
                {
                    index++;
                }

                // Leading blank lines are skipped. When only blank lines remain, firstLine stays
                // null and ParseHttpPart rejects the part.
                firstLine = index < lines.Length ? lines[index++].Trim() : null;
            }

            for (; index < lines.Length && lines[index].Trim().Length > 0; index++)
            {
                // Splitting at the first colon only keeps colons inside the value, as in "Host:
                // host1:8080". A non-empty line with no colon is ignored.
                var header = lines[index].Split(':', 2);
                if (header.Length == 2)
                {
                    headers.Add(header[0].Trim(), header[1].Trim());
                }
            }

            // Skip(index + 1) passes over the blank separator line. Every trailing LF is removed,
            // so "{}\n\n" becomes "{}".
            content = string.Join("\n", lines.Skip(index + 1)).TrimEnd('\n');
        }
    }
}
