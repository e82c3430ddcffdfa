/*
 * A server fault for a missing Item tag in a response. The message-only constructor tags it with
 * the qualified name Server.TagItemIsNotFoundInResponseException under SOAP-ENV.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
    public class TagItemIsNotFoundInResponseException : InnovatorServerException
    {
        public TagItemIsNotFoundInResponseException(string faultMessage)
            :
                base(new XmlQualifiedName("Server.TagItemIsNotFoundInResponseException","SOAP-ENV"), faultMessage)
        {
        }

        public TagItemIsNotFoundInResponseException()
        { }

        public TagItemIsNotFoundInResponseException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
