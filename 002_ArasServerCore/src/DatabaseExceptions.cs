/*
 * Exception types for database failures. Most have an internal constructor that wraps a caught
 * exception under the general server fault code with a fixed message naming a constraint or limit:
 * primary key, unique key, unique index, truncation or duplicate property names. These
 * constructors pass the caught exception along to the base. DBConfigurationNotFoundException
 * derives from the plain server fault type instead. DBReadWriteAccessRequiredException is the only
 * type here that sets a specific fault code in every constructor and reports that it must be
 * rethrown.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;

namespace Aras.Server.Core
{
    public class DBConfigurationNotFoundException : InnovatorServerException
    {
        /// <summary>
        /// Uses the dedicated configuration-not-found code, and can only be called from inside the
        /// assembly.
        /// </summary>
        internal DBConfigurationNotFoundException(string message) : base(FaultCodes.Database_ConfigurationNotFound, message)
        {
        }
        
        public DBConfigurationNotFoundException()
        {
        }

        public DBConfigurationNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class DBPrimaryKeyConstraintViolationException : InnovatorDatabaseException
    {
        /// <summary>
        /// Wraps the caught exception with a fixed primary-key message; the public constructors
        /// take no fault code.
        /// </summary>
        internal DBPrimaryKeyConstraintViolationException(Exception innerException) : base(FaultCodes.Aras_GeneralServerFault, "Violation of PRIMARY KEY constraint.", innerException)
        {
        }
        
        public DBPrimaryKeyConstraintViolationException(string message) : base(message)
        {
        }
        public DBPrimaryKeyConstraintViolationException(string message, Exception exception) : base(message, exception)
        {
        }
        public DBPrimaryKeyConstraintViolationException()
        {
        }
    }

    /// <summary>
    /// Marked serializable, unlike the other types in this group.
    /// </summary>
    [Serializable]
    public class DBReadWriteAccessRequiredException : InnovatorDatabaseException
    {
        /// <summary>
        /// Every constructor, including this parameterless one, uses the read-write fault code, so
        /// that code is kept even when only a message or an inner exception is supplied.
        /// </summary>
        public DBReadWriteAccessRequiredException() :
            base(
                FaultCodes.Request_RequiresReadWrite,
                "Request requires ReadWrite access to DB. Failed sql query can be found in logs if enabled.",
                null)
        {
        
        }
        public DBReadWriteAccessRequiredException(string message) : base(
            FaultCodes.Request_RequiresReadWrite,
            message,
            null)
        {
        }
        public DBReadWriteAccessRequiredException(string message, Exception  innerException) : base(
            FaultCodes.Request_RequiresReadWrite,
            message,
            innerException)
        {
        }
        
        
        /// <summary>
        /// Always true for this type, so any code consulting the flag treats the exception as one
        /// to rethrow.
        /// </summary>
        public override bool RethrowRequired => true;
    }

    public class DBStringOrBinaryDataViolationException : InnovatorDatabaseException
    {
        /// <summary>
        /// Fixed truncation message; the caught exception is passed along as the third argument.
        /// </summary>
        internal DBStringOrBinaryDataViolationException(Exception innerException) : base(FaultCodes.Aras_GeneralServerFault, "String or binary data would be truncated.", innerException)
        {
        }

        public DBStringOrBinaryDataViolationException(string message) : base(message)
        {
        }
        public DBStringOrBinaryDataViolationException(string message, Exception exception) : base(message, exception)
        {
        }
        public DBStringOrBinaryDataViolationException()
        {
        }
    }

    public class DBUniqueConstraintViolationException : InnovatorDatabaseException
    {
        /// <summary>
        /// Same pattern for unique key constraint violations.
        /// </summary>
        internal DBUniqueConstraintViolationException(Exception innerException) : base(FaultCodes.Aras_GeneralServerFault, "Violation of UNIQUE KEY constraint.", innerException)
        {
        }

        public DBUniqueConstraintViolationException(string message) : base(message)
        {
        }
        public DBUniqueConstraintViolationException(string message, Exception exception) : base(message, exception)
        {
        }
        public DBUniqueConstraintViolationException()
        {
        }
    }

    public class DBUniqueIndexViolationException : InnovatorDatabaseException
    {
        /// <summary>
        /// Same pattern for unique index violations.
        /// </summary>
        internal DBUniqueIndexViolationException(Exception innerException) : base(FaultCodes.Aras_GeneralServerFault, "Violation of UNIQUE INDEX.", innerException)
        {
        }

        public DBUniqueIndexViolationException(string message) : base(message)
        {
        }
        public DBUniqueIndexViolationException(string message, Exception exception) : base(message, exception)
        {
        }
        public DBUniqueIndexViolationException()
        {
        }
    }

    public class DuplicatedPropertyNameViolationException : InnovatorDatabaseException
    {
        /// <summary>
        /// Same pattern for duplicate property names in a table or view.
        /// </summary>
        internal DuplicatedPropertyNameViolationException(Exception innerException) : base(FaultCodes.Aras_GeneralServerFault, "Property names in each table/view must be unique.", innerException)
        {
        }

        public DuplicatedPropertyNameViolationException(string message) : base(message)
        {
        }
        public DuplicatedPropertyNameViolationException(string message, Exception exception) : base(message, exception)
        {
        }
        public DuplicatedPropertyNameViolationException()
        {
        }
    }
}
