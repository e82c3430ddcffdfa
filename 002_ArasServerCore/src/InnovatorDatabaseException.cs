/*
 * Base type for database failures. KnownSqlExceptionsFactory yields instances of it, and
 * ExceptionNormalizer chooses its message handler by their subtype. All constructors forward to
 * InnovatorServerException.
 */
using System;
using System.Xml;

namespace Aras.Server.Core
{
    public class InnovatorDatabaseException : InnovatorServerException
    {
        public InnovatorDatabaseException(string msg) : base(msg) { }
        public InnovatorDatabaseException(string msg, Exception innerException) : base(msg, innerException) { }
        public InnovatorDatabaseException() : base() { }
        internal InnovatorDatabaseException(XmlQualifiedName faultCode, string faultMessage, Exception innerException) : base(faultCode, faultMessage, innerException) { }
    }
}
