/*
 * A serializable InnovatorServerException subtype that can be built with no arguments, with a
 * fault message, or with a message and an inner exception.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;

namespace Aras.Server.Core
{
    [Serializable]
    public class ServerLocaleCannotBeDetectedException : InnovatorServerException
    {
        public ServerLocaleCannotBeDetectedException()
        {
        }

        /// <summary>
        /// The qualified fault code stays the same for every instance, and only the message varies.
        /// </summary>
        public ServerLocaleCannotBeDetectedException(string faultMessage) : base(new XmlQualifiedName("Server.ServerLocaleCannotBeDetectedException", "SOAP-ENV"), faultMessage)
        {
        }

        public ServerLocaleCannotBeDetectedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
