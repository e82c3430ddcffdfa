/*
 * Signals that a requested operation cannot run under snapshot isolation. The internal constructor
 * supplies a fixed message and wraps the cause, and the public constructors pass their arguments
 * to the base class.
 */
using System;

namespace Aras.Server.Core
{
    public class InvalidOperationWithSnapshotIsolationLevelException : DBSnapshotIsolationLevelException
    {
        internal InvalidOperationWithSnapshotIsolationLevelException(Exception innerException)
            : base("The requested operation cannot be performed in Snapshot isolation level.", innerException)
        { }

        public InvalidOperationWithSnapshotIsolationLevelException(string message)
            : base(message)
        { }

        public InvalidOperationWithSnapshotIsolationLevelException(string message, Exception exception)
            : base(message, exception)
        { }

        public InvalidOperationWithSnapshotIsolationLevelException()
        { }
    }
}
