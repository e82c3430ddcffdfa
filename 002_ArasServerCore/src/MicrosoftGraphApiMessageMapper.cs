/*
 * Converts a System.Net.Mail.MailMessage into a Microsoft Graph Message. To addresses become
 * recipients without display names, and the subject is copied. The body comes from Body when it is
 * non-empty, otherwise from the first alternate view, whose linked resources become inline
 * attachments. Regular attachments are copied as file attachments using the bytes of their content
 * streams.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Collections.Generic;
using Microsoft.Graph.Models;
using Attachment = System.Net.Mail.Attachment;
using LinkedResource = System.Net.Mail.LinkedResource;

namespace Aras.Server.Core
{
    internal static class MicrosoftGraphApiMessageMapper
    {
        internal static Message ToGraphApiMessage(MailMessage msg)
        {
            Message graphApiMessage = new Message();

            // Only To recipients are mapped; CC, BCC and display names are not read.
            List<Recipient> recipients = msg.To.Select(recipient => new Recipient
            {
                EmailAddress = new EmailAddress {Address = recipient.Address},
            }).ToList();

            graphApiMessage.ToRecipients = recipients;
            graphApiMessage.Subject = msg.Subject;

            // The list is created up front so both the alternate-view path and the attachment loop
            // can add to it.
            if (graphApiMessage.Attachments == null)
            {
                graphApiMessage.Attachments = new List<Microsoft.Graph.Models.Attachment>();
            }

            if (!string.IsNullOrEmpty(msg.Body))
            {
                graphApiMessage.Body = new ItemBody
                {
                    ContentType = msg.IsBodyHtml ? BodyType.Html : BodyType.Text,
                    Content = msg.Body,
                };
            }
            else
            {
                // With an empty Body, the first alternate view supplies the content; if there are
                // no alternate views, the Graph message has no body.
                ConvertMessageFromAlternateView(msg.AlternateViews, graphApiMessage);
            }

            foreach (Attachment attachment in msg.Attachments)
            {
                var content = ReadBytes(attachment.ContentStream);

                graphApiMessage.Attachments.Add(new FileAttachment
                {
                    Name = attachment.Name,
                    ContentType = attachment.ContentType.ToString(),
                    ContentBytes = content,
                });
            }

            return graphApiMessage;
        }

        private static void ConvertMessageFromAlternateView(AlternateViewCollection msgAlternateViews, Message graphApiMessage)
        {
            if (!msgAlternateViews.Any())
            {
                return;
            }

            AlternateView alternateView = msgAlternateViews.First();
            var alternateViewContent = ReadBytes(alternateView.ContentStream);

            // The body is always labelled HTML, whatever the view's media type. It is decoded with
            // the view's charset, or UTF-8 when none is set.
            graphApiMessage.Body = new ItemBody
            {
                ContentType = BodyType.Html,
                Content = (string.IsNullOrEmpty(alternateView.ContentType.CharSet)
                        ? Encoding.UTF8
                        : Encoding.GetEncoding(alternateView.ContentType.CharSet))
                    .GetString(alternateViewContent),
            };

            // Each linked resource is added as an inline attachment and named after its content
            // id, so HTML that refers to cid: ids can resolve it.
            foreach (LinkedResource resource in alternateView.LinkedResources)
            {
                var resourceContent = ReadBytes(resource.ContentStream);
                graphApiMessage.Attachments.Add(new FileAttachment
                {
                    ContentBytes = resourceContent,
                    ContentId = resource.ContentId,
                    IsInline = true,
                    ContentType = resource.ContentType.ToString(),
                    Name = resource.ContentId,
                });
            }
        }

        /// <summary>
        /// Copies from the stream's current position to its end, so a stream that has already been
        /// read yields fewer bytes or none.
        /// </summary>
        private static byte[] ReadBytes(Stream input)
        {
            using var ms = new MemoryStream();
            input.CopyTo(ms);
            return ms.ToArray();
        }
    }
}
