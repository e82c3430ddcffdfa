/*
 * A server fault about version information content. The message-only constructor tags it with the
 * qualified name Server.VersionInfoContentException in the SOAP-ENV namespace.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
    public class VersionInfoContentException : InnovatorServerException
    {
        public VersionInfoContentException(string faultMessage)
            :
                base(new XmlQualifiedName("Server.VersionInfoContentException","SOAP-ENV"), faultMessage)
        {
        }

        public VersionInfoContentException()
        { }

        public VersionInfoContentException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
