/*
 * Mutable string fields for an email's sender, identity, subject and HTML and plain bodies.
 */
namespace Aras.Server.Core
{
    internal class WorkflowEmail
    {
        internal string FromUser;
        internal string HtmlBody;
        internal string IdentityName;
        internal string PlainBody;
        internal string Subject;
    }
}
