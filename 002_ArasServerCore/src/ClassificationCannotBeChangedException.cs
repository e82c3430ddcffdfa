/*
 * Fault for a classification change that is not allowed. The internal constructor attaches a
 * SOAP-ENV fault code plus an IExceptionDetail for the failed item. The public constructors carry
 * only a message and an inner exception.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Summary description for ClassificationCannotBeChangedException
    /// </summary>
    public class ClassificationCannotBeChangedException : InnovatorServerException
    {
        internal ClassificationCannotBeChangedException(string faultString, IExceptionDetail failedItem)
            : base(new XmlQualifiedName("Server.ClassificationCannotBeChanged", "SOAP-ENV"), faultString, failedItem)
        { }

        public ClassificationCannotBeChangedException(string message) : base(message)
        { }

        public ClassificationCannotBeChangedException(string message, Exception exception) : base(message, exception)
        { }
        public ClassificationCannotBeChangedException()
        { }
    }
}
