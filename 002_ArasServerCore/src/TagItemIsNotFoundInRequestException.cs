/*
 * A server fault for a missing Item tag in a request. The message-only constructor tags it with
 * the qualified name Server.TagItemIsNotFoundInRequestException under SOAP-ENV.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
    public class TagItemIsNotFoundInRequestException : InnovatorServerException
    {
        public TagItemIsNotFoundInRequestException(string faultMessage)
            :
                base(new XmlQualifiedName("Server.TagItemIsNotFoundInRequestException","SOAP-ENV"), faultMessage)
        {
        }

        public TagItemIsNotFoundInRequestException()
        { }

        public TagItemIsNotFoundInRequestException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
