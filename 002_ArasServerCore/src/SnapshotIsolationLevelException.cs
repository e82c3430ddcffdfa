/*
 * Defines the database faults for snapshot isolation transactions: an abstract base plus three
 * concrete cases. The cases cover a concurrent DDL change, an update conflict, and DDL inside the
 * transaction. Each concrete internal constructor wraps the database error with its own fixed
 * English message. The base reports RethrowRequired as true, and every subclass inherits that
 * value.
 */
using System;

namespace Aras.Server.Core
{
	public class DBConcurrentDDLModificationWithSnapshotIsolationLevelException : DBSnapshotIsolationLevelException
	{
		/// <summary>
		/// Wraps the database error raised when another concurrent transaction changed the accessed
		/// object through DDL.
		/// </summary>
		internal DBConcurrentDDLModificationWithSnapshotIsolationLevelException(Exception innerException)
			: base("The object accessed by the statement has been modified by a DDL statement in another concurrent transaction.", innerException)
		{
		}

		public DBConcurrentDDLModificationWithSnapshotIsolationLevelException(string message)
			: base(message)
		{
		}

		public DBConcurrentDDLModificationWithSnapshotIsolationLevelException(string message, Exception exception)
			: base(message, exception)
		{
		}

		public DBConcurrentDDLModificationWithSnapshotIsolationLevelException()
		{
		}
	}
  public class DBConflictDetectedWithSnapshotIsolationLevelException : DBSnapshotIsolationLevelException
  {
    /// <summary>
    /// Wraps the database error raised when the transaction is aborted by an update conflict.
    /// </summary>
    internal DBConflictDetectedWithSnapshotIsolationLevelException(Exception innerException)
      : base("Snapshot isolation transaction aborted due to update conflict.", innerException)
    {
    }

    public DBConflictDetectedWithSnapshotIsolationLevelException(string message)
      : base(message)
    {
    }

    public DBConflictDetectedWithSnapshotIsolationLevelException(string message, Exception exception)
      : base(message, exception)
    {
    }

    public DBConflictDetectedWithSnapshotIsolationLevelException()
    {
    }
  }
  public class DBOperationDDLWithSnapshotIsolationLevelException : DBSnapshotIsolationLevelException
  {
    /// <summary>
    /// Wraps the database error raised when DDL statements are run inside a snapshot isolation
    /// transaction.
    /// </summary>
    internal DBOperationDDLWithSnapshotIsolationLevelException(Exception innerException)
      : base("Transaction failed because the DDL statements are not allowed inside a snapshot isolation transaction", innerException)
    {
    }

    public DBOperationDDLWithSnapshotIsolationLevelException(string message)
      : base(message)
    {
    }

    public DBOperationDDLWithSnapshotIsolationLevelException(string message, Exception exception)
      : base(message, exception)
    {
    }

    public DBOperationDDLWithSnapshotIsolationLevelException()
    {
    }
  }
	/// <summary>
	/// Because this class is abstract, only its subclasses are thrown; each of the three here calls
	/// the protected message-plus-exception constructor.
	/// </summary>
	public abstract class DBSnapshotIsolationLevelException : InnovatorDatabaseException
	{
		internal DBSnapshotIsolationLevelException(Exception innerException)
			: base("Transaction failed because an invalid operation occurred in a snapshot isolation transaction", innerException)
		{
		}

		protected DBSnapshotIsolationLevelException(string message)
			: base(message)
		{
		}

		protected DBSnapshotIsolationLevelException(string message, Exception exception)
			: base(message, exception)
		{
		}

		protected DBSnapshotIsolationLevelException()
		{
		}

		/// <summary>
		/// Fixed at true for every snapshot isolation fault; none of the three subclasses overrides
		/// it.
		/// </summary>
		public override bool RethrowRequired
		{
			get
			{
				return true;
			}
		}
	}
}
