/*
 * Follows a secure message from its XML item to a digest entry, and then into an HTML mail body
 * built from a template. The entry must carry the comments already HTML-encoded, with line breaks
 * turned into <br/>, and a reply flag derived from reply_to_id. The generator then replaces the
 * {messages} placeholder with a div for the entry and keeps the text on both sides of it.
 */
using System;
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.SSVC.Notifications;
using Xunit;

namespace Aras.Tests.SSVC;

public class NotificationMailTests
{
    private sealed class NoClientUri : IInnovatorClientUriProvider
    {
        public Uri GetInnovatorClientUri() => null!;
    }

    [Fact]
    public void MessageCommentsReachTheMailBodyAsEncodedHtmlWithLineBreaksInsideTheTemplate()
    {
        var message = new XmlDocument();
        message.LoadXml("<Item type='SecureMessage' id='M1'><comments>a &lt; b\nnext</comments>" +
            "<created_by_id keyed_name='Ann &amp; Bo'>U1</created_by_id><item_keyed_name>P-1</item_keyed_name>" +
            "<created_on>2026-12-13T10:00:00</created_on><reply_to_id>M0</reply_to_id></Item>");
        // Every dependency is null, so building the entry must rely only on the message node.
        var process = new ProcessSSVCNotifications(null!, null!, null!, null!, null!, null!, null!);

        var entry = process.GetEmailDigestNotificationEntryNode(message.DocumentElement!, null!);
        // InnerText still shows &lt;, so the comment text was encoded once and reaches the body
        // that way.
        Assert.Equal("a &lt; b<br/>next", entry.SelectSingleNode("message_comments")!.InnerText);
        Assert.Equal("1", entry.SelectSingleNode("message_is_reply")!.InnerText);

        var generator = new MailMessageBodyGenerator("", Array.Empty<string>(), null!, null!, new NoClientUri());
        var body = generator.GenerateMessageBody("<p>News</p>{messages}<p>End</p>", new XmlNode[] { entry });

        Assert.StartsWith("<p>News</p><div", body);
        Assert.EndsWith("</div><p>End</p>", body);
        Assert.Contains("cid:" + MailMessageBodyGenerator.ReplyImageContentId, body);
        // The author's keyed_name is shown in bold and keeps its ampersand encoded.
        Assert.Contains("<b>Ann &amp; Bo</b>", body);
        Assert.Contains("a &lt; b<br/>next", body);
        Assert.Empty(generator.GenerateLinkedResourses(true, true));
    }
}
