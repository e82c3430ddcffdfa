/*
 * A server fault for a tag missing from a request. The message-only constructor attaches the
 * qualified fault name Server.TagIsNotFoundInRequestException in the SOAP-ENV namespace.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
    public class TagIsNotFoundInRequestException : InnovatorServerException
    {
        public TagIsNotFoundInRequestException(string faultMessage)
            :
                base(new XmlQualifiedName("Server.TagIsNotFoundInRequestException","SOAP-ENV"), faultMessage)
        {
        }

        public TagIsNotFoundInRequestException()
        { }

        public TagIsNotFoundInRequestException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
