/*
 * Defines a small exception hierarchy for the item object model, all deriving from
 * BaseItemObjectException so callers can catch every model error with one handler. Each class
 * offers the usual parameterless, message, message-plus-inner and protected serialization
 * constructors; the last is what lets a [Serializable] type be rebuilt during runtime
 * serialization. The subclasses add no state and differ only by type, and the type is what
 * identifies the failure.
 */
using System;
using System.Runtime.Serialization;

namespace Aras.Server.Core.ObjectModel.ExceptionTypes
{
    [Serializable]
    public class BaseItemObjectException : Exception
    {
        public BaseItemObjectException()
        {
        }

        public BaseItemObjectException(string message, Exception exception) : base(message, exception)
        {
        }

        protected BaseItemObjectException(SerializationInfo serializationInfo, StreamingContext streamingContext) :
            base(serializationInfo, streamingContext)
        {
        }

        public BaseItemObjectException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Raised when a property selector lambda is not a plain member access.
    /// </summary>
    [Serializable]
    public class InvalidExpressionException : BaseItemObjectException
    {
        public InvalidExpressionException()
        {
        }

        public InvalidExpressionException(string message, Exception exception) : base(message, exception)
        {
        }

        protected InvalidExpressionException(SerializationInfo serializationInfo,
            StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }

        public InvalidExpressionException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Raised by ItemObject.DefineProperty when a property name is already defined on the object.
    /// </summary>
    [Serializable]
    public class PropertyAlreadyExistsException : BaseItemObjectException
    {
        public PropertyAlreadyExistsException()
        {
        }

        public PropertyAlreadyExistsException(string message, Exception exception) : base(message, exception)
        {
        }

        protected PropertyAlreadyExistsException(SerializationInfo serializationInfo,
            StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }

        public PropertyAlreadyExistsException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Raised by the Property&lt;T&gt;.Value setter when a non-nullable property is given null.
    /// </summary>
    [Serializable]
    public class PropertyIsNotNullableException : BaseItemObjectException
    {
        public PropertyIsNotNullableException()
        {
        }

        public PropertyIsNotNullableException(string message, Exception exception) : base(message, exception)
        {
        }

        protected PropertyIsNotNullableException(SerializationInfo serializationInfo,
            StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }

        public PropertyIsNotNullableException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Raised by the Property&lt;T&gt;.Value getter while the property is unknown, that is, before
    /// any value is set or after Cleanup.
    /// </summary>
    [Serializable]
    public class PropertyIsUnknownException : BaseItemObjectException
    {
        public PropertyIsUnknownException()
        {
        }

        public PropertyIsUnknownException(string message, Exception exception) : base(message, exception)
        {
        }

        protected PropertyIsUnknownException(SerializationInfo serializationInfo, StreamingContext streamingContext) :
            base(serializationInfo, streamingContext)
        {
        }

        public PropertyIsUnknownException(string message) : base(message)
        {
        }
    }
}
