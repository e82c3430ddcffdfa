/*
 * A small hierarchy of exceptions for rejected broker tokens. A common base derives directly from
 * Exception rather than from the server fault type, and four subclasses cover timeout, bad format,
 * a file id mismatch and missing permissions. Each subclass overrides Message with a fixed text,
 * so catching the base type handles every case and always yields one of the four fixed texts.
 */
using System;

#nullable enable

namespace Aras.Server.Core
{
    public class AuthenticationBrokerValidationException : Exception
    {
        public AuthenticationBrokerValidationException(string message) : base(message)
        { }

        public AuthenticationBrokerValidationException(string message, Exception exception) : base(message, exception)
        { }

        public AuthenticationBrokerValidationException()
        { }
    }

    public class TokenTimeoutException : AuthenticationBrokerValidationException
    {
        /// <summary>
        /// This fixed text is returned regardless of the constructor used, so a message passed in
        /// is handed to the base but is not what this property reports.
        /// </summary>
        public override string Message => "Time out for this token";

        public TokenTimeoutException(string message) : base(message)
        { }

        public TokenTimeoutException(string message, Exception exception) : base(message, exception)
        { }

        public TokenTimeoutException()
        { }
    }

    public class WrongTokenFormatException : AuthenticationBrokerValidationException
    {
        public override string Message => "Wrong token format";

        public WrongTokenFormatException(string message) : base(message)
        { }

        public WrongTokenFormatException(string message, Exception exception) : base(message, exception)
        { }

        public WrongTokenFormatException()
        { }
    }

    public class IncorrectFileIdException : AuthenticationBrokerValidationException
    {
        public override string Message => "Wrong token for this fileId";

        public IncorrectFileIdException(string message) : base(message)
        { }

        public IncorrectFileIdException(string message, Exception exception) : base(message, exception)
        { }

        public IncorrectFileIdException()
        { }
    }

    public class PermissionsException : AuthenticationBrokerValidationException
    {
        public override string Message => "User hasn't enough permissions for this file";
        
        public PermissionsException(string message) : base(message)
        { }

        public PermissionsException(string message, Exception exception) : base(message, exception)
        { }

        public PermissionsException()
        { }
    }
}
