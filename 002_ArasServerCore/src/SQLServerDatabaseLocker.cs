using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Data.SqlClient;

namespace Aras.Server.Core;

/// <summary>
/// Takes exclusive SQL Server application locks owned by the transaction given to
/// SetLockTransaction. Because the owner is that transaction, its commit or rollback also frees the
/// lock.
/// </summary>
internal class SQLServerDatabaseLocker : ILockerWithTimeout
{
    // Concurrent access to a sql transaction is unspecified. But database locker is set and used only on metadata cache update, and it is executed sequentially
    private SqlTransaction _transaction;
    /// <summary>
    /// Releases the lock.
    /// </summary>
    /// <param name="lockObject">The lock.</param>
    /// <exception cref="System.ArgumentNullException">
    /// lockObject
    /// </exception>
    public void ReleaseLock(object lockObject)
    {
        if (lockObject == null)
        {
            throw new ArgumentNullException(paramName: nameof(lockObject));
        }

        if (_transaction == null)
        {
            throw new InvalidOperationException(message: "Lock transaction is null. Set lock transaction and acquire lock before releasing lock.");
        }

        // After commit or rollback the transaction's Connection is null and the lock is already
        // gone, so only the field is cleared.
        if (_transaction.Connection is not null)
        {
            string resourceName = lockObject.ToString()!;
            using SqlCommand cmd = new("sp_releaseapplock", _transaction.Connection, _transaction);
            cmd.Parameters.Add(new SqlParameter(parameterName: "@Resource", resourceName));
            cmd.CommandType = CommandType.StoredProcedure;
            _ = cmd.ExecuteScalar();
        }

        // Clearing the field means any later acquire or release needs SetLockTransaction again
        // first.
        _transaction = null;
    }

    /// <summary>Sets the sql transaction.</summary>
    /// <param name="sqlTransaction">Database transaction.</param>
    /// <exception cref="System.ArgumentNullException">sqlTransaction</exception>
    /// <remarks>This method is made internal to hide it from outer world</remarks>
    internal void SetLockTransaction(SqlTransaction sqlTransaction) 
    {
        _transaction = sqlTransaction ?? throw new ArgumentNullException(paramName: nameof(sqlTransaction));
    }

    /// <summary>Attempts to acquire the lock immediately.</summary>
    /// <param name="key">The key.</param>
    /// <param name="lockTaken">
    ///   Returns <c>true</c> if lock was taken, <c>false</c> otherwise.
    ///   If function returns a value equals to <c>key</c>, the lock was taken, and <c>null</c> otherwise.
    /// </param>
    /// <returns>Returns <c>key</c> if lock was taken, <c>null</c> otherwise.</returns>
    /// <exception cref="ArgumentNullException">key</exception>
    /// <exception cref="InvalidOperationException">Lock transaction is null. Set lock transaction before acquiring lock.</exception>
    public object TryGetLock(string key, ref bool lockTaken)
    {
        int lockResult = -1;
        // A timeout of 0 makes sp_getapplock give up at once rather than wait. Only code 0,
        // granted without waiting, counts as taken here.
        object resourceName = TryGetLock(key, 0, ref lockResult);

        if (lockResult == 0)
        {
            lockTaken = true;
            return resourceName;
        }

        lockTaken = false;
        return null;
    }

    /// <summary>
    /// Attempts to acquire the lock within a specified time period.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="lockTimeout">The lock timeout. If this time passes without the lock being acquired, the call will return.</param>
    /// <param name="lockResult">The lock result.</param>
    /// <returns><c>key</c>, if lock was taken, <c>null</c> otherwise</returns>
    /// <exception cref="ArgumentNullException">key</exception>
    /// <exception cref="InvalidOperationException">Lock transaction is null. Set lock transaction before acquiring lock.</exception>
    public object TryGetLock(string key, int lockTimeout, ref int lockResult)
    {
        if (_transaction == null)
        {
            throw new InvalidOperationException(message: "Lock transaction is null. Set lock transaction before acquiring lock.");
        }

        using (SqlCommand cmd = new(cmdText: "sp_getapplock", _transaction.Connection, _transaction))
        {
            // sp_getapplock reports its outcome as the procedure return value, not as a result
            // set. The ExecuteScalar result is therefore discarded and the code is read from this
            // parameter afterwards.
            SqlParameter returnValue = cmd.Parameters.Add(parameterName: "RetVal", SqlDbType.Int);
            returnValue.Direction = ParameterDirection.ReturnValue;
            cmd.Parameters.Add(new SqlParameter(parameterName: "@Resource", key));
            cmd.Parameters.Add(new SqlParameter(parameterName: "@LockMode", "Exclusive"));
            cmd.Parameters.Add(new SqlParameter(parameterName: "@LockOwner", "Transaction"));
            // Sent as invariant text in milliseconds, so 5000 becomes "5000" whatever the current
            // culture.
            cmd.Parameters.Add(new SqlParameter(parameterName: "@LockTimeout", lockTimeout.ToString(provider: CultureInfo.InvariantCulture)));
            cmd.CommandType = CommandType.StoredProcedure;
            _ = cmd.ExecuteScalar();

            lockResult = Convert.ToInt32(value: returnValue.Value, provider: CultureInfo.InvariantCulture);
            // Codes 0 and 1 both mean granted. Negative codes return null and leave the code in
            // lockResult for GetLockResultMessageBasedOnTheReturnCode.
            if (((lockResult == 0) || (lockResult == 1)))
            {
                return key;
            }

            return null;
        }
    }

    /// <summary>
    /// Returns lock result message. Message depends on the return code of sp_getapplock stored procedure.
    /// </summary>
    /// <param name="lockResult">Return code of sp_getapplock stored procedure.</param>
    /// <returns>Returns lock result message.</returns>
    public static string GetLockResultMessageBasedOnTheReturnCode(int lockResult)
    {
        // Codes not listed fall through to the generic not-granted message.
        return lockResult switch
        {
            0 => "The lock was successfully granted synchronously.",
            1 => "The lock was granted successfully after waiting for other incompatible locks to be released.",
            -1 => "Database resource lock was not granted. The lock request timed out.",
            -2 => "Database resource lock was not granted. The lock request was canceled.",
            -3 => "Database resource lock was not granted. The lock request was chosen as a deadlock victim.",
            -999 => "Database resource lock was not granted. sp_getapplock procedure failed due to parameter validation or other call error.",
            _ => "Database resource lock was not granted."
        };
    }
}
