using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.SSVC.Notifications
{
    /// <summary>
    /// Builds the HTML body of a notification e-mail from the body template of the preferences
    /// and the message entries (SSVCEmailDigestEntry nodes), and the images the body refers to.
    /// One generator serves every mail of a run, so the item type labels are read only once.
    /// </summary>
    internal class MailMessageBodyGenerator
    {
        /// <summary>
        /// Where the template wants the messages; a template without it gets them at its end.
        /// </summary>
        internal const string MessagesPlaceholder = "{messages}";
        internal const string MessageImageContentId = "ssvc_message";
        internal const string ReplyImageContentId = "ssvc_reply";
        private const string MessageImagePath = "images/SSVCMessage.png";
        private const string ReplyImagePath = "images/SSVCReply.png";

        private readonly string _applicationPath;
        private readonly string _timeZoneName;
        private readonly Uri _clientUri;
        private readonly Dictionary<string, (string Name, string Label)> _itemTypes = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);

        internal MailMessageBodyGenerator(string applicationPath, IEnumerable<string> itemTypeIds, Innovator innovator,
            VarInfo corporateTimeZone, IInnovatorClientUriProvider innovatorClientUriProvider)
        {
            _applicationPath = applicationPath ?? string.Empty;
            _timeZoneName = corporateTimeZone?.Value;
            _clientUri = innovatorClientUriProvider.GetInnovatorClientUri();

            var ids = itemTypeIds.Where(id => !string.IsNullOrEmpty(id)).Distinct().ToArray();
            if (ids.Length == 0)
            {
                return;
            }
            Item itemTypes = innovator.newItem("ItemType", "get");
            itemTypes.setAttribute("idlist", string.Join(",", ids));
            itemTypes.setAttribute("select", "name,label");
            itemTypes = itemTypes.apply();
            // Without labels the messages still go out, showing no item type.
            if (itemTypes.isError())
            {
                return;
            }
            for (int i = 0, count = itemTypes.getItemCount(); i < count; i++)
            {
                Item itemType = itemTypes.getItemByIndex(i);
                string name = itemType.getProperty("name", string.Empty);
                _itemTypes[itemType.getID()] = (name, itemType.getProperty("label", name));
            }
        }

        /// <summary>
        /// Puts one HTML block per message, in the given order, into the template.
        /// </summary>
        internal string GenerateMessageBody(string template, IEnumerable<XmlNode> messages)
        {
            var messagesHtml = new StringBuilder();
            foreach (XmlNode message in messages)
            {
                AppendMessage(messagesHtml, message);
            }

            template = template ?? string.Empty;
            return template.Contains(MessagesPlaceholder, StringComparison.Ordinal)
                ? template.Replace(MessagesPlaceholder, messagesHtml.ToString(), StringComparison.Ordinal)
                : template + messagesHtml;
        }

        /// <summary>
        /// The icon of new messages and the icon of replies, each only when the body shows such a
        /// message and the image file is there. Each call makes new resources, since a mail
        /// disposes its own.
        /// </summary>
        internal List<LinkedResource> GenerateLinkedResourses(bool hasMessages, bool hasReplys)
        {
            var resources = new List<LinkedResource>();
            AddImage(resources, hasMessages, MessageImagePath, MessageImageContentId);
            AddImage(resources, hasReplys, ReplyImagePath, ReplyImageContentId);
            return resources;
        }

        private void AddImage(List<LinkedResource> resources, bool needed, string relativePath, string contentId)
        {
            string path = Path.Combine(_applicationPath, relativePath);
            if (needed && File.Exists(path))
            {
                resources.Add(new LinkedResource(path, "image/png") { ContentId = contentId });
            }
        }

        private void AppendMessage(StringBuilder html, XmlNode message)
        {
            bool isReply = Text(message, "message_is_reply") == "1";
            var author = ((XmlElement)message.SelectSingleNode("message_created_by_id"))?.GetAttribute("keyed_name") ?? string.Empty;
            string createdOn = Text(message, "message_created_on");
            if (!string.IsNullOrEmpty(_timeZoneName))
            {
                createdOn += " (" + _timeZoneName + ")";
            }

            _itemTypes.TryGetValue(Text(message, "item_type_id"), out var itemType);
            string itemText = string.Join(" ", new[] { itemType.Label, Text(message, "item_keyed_name") }.Where(s => !string.IsNullOrEmpty(s)));
            string itemHtml = WebUtility.HtmlEncode(itemText);
            if (_clientUri != null && !string.IsNullOrEmpty(itemType.Name))
            {
                string link = _clientUri.AbsoluteUri + "?StartItem=" + Uri.EscapeDataString(itemType.Name + ":" + Text(message, "item_id"));
                itemHtml = "<a href=\"" + WebUtility.HtmlEncode(link) + "\">" + itemHtml + "</a>";
            }

            html.Append("<div class=\"ssvc-message\">")
                .Append("<img src=\"cid:").Append(isReply ? ReplyImageContentId : MessageImageContentId).Append("\" alt=\"\"/> ")
                .Append("<b>").Append(WebUtility.HtmlEncode(author)).Append("</b> ")
                .Append(WebUtility.HtmlEncode(createdOn))
                .Append("<div>").Append(itemHtml).Append("</div>")
                // The comments were turned into HTML when the entry was made.
                .Append("<div>").Append(Text(message, "message_comments")).Append("</div>")
                .Append("</div>");
        }

        private static string Text(XmlNode message, string name)
        {
            return message.SelectSingleNode(name)?.InnerText ?? string.Empty;
        }
    }
}
