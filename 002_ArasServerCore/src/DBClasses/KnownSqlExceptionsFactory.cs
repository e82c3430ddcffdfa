using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;


// ReSharper disable once CheckNamespace

namespace Aras.Server.Core.DBClasses;

internal static class KnownSqlExceptionsFactory
{
    internal static bool TryGetInstance(SqlException sqlException, out InnovatorDatabaseException knownException)
    {
        knownException = null;

        if (sqlException == null)
        {
            return false;
        }

        // Maps SQL Server error numbers to known exception types. Numbers that are not listed
        // leave knownException null, and the method returns false.
        switch (sqlException.Number)
        {
            // 3906 is RAISERROR exception code, defined in the procedure "NON_ADMIN_DDL_SCHEMA_CHANGE" where it raises error in case of DDL query
            // executions with Read-only access under Snapshot Isolation Level DA context
            case 3906:
                knownException = new DBReadWriteAccessRequiredException();
                break;

            // 3964 is using DDL statement with snapshot isolation level
            case 3964:
                knownException = new DBOperationDDLWithSnapshotIsolationLevelException(sqlException);
                break;

            // 3960 is Snapshot isolation transaction aborted due to update conflict
            case 3960:
                knownException = new DBConflictDetectedWithSnapshotIsolationLevelException(sqlException);
                break;

            // 3961 is Snapshot isolation transaction failed because it detected a concurrent DDL operation that modified an object accessed by this transaction.
            case 3961:
                knownException = new DBConcurrentDDLModificationWithSnapshotIsolationLevelException(sqlException);
                break;

            // 2627 is a UNIQUE KEY constraint violation
            case 2627:
                // Error 2627 covers both unique and primary key violations, so the message text
                // decides which one it is. If the text matches neither, no exception is produced.
                var knownExceptionMessage = sqlException.Message;
                var uniqueExceptionRegex = new Regex("^.*UNIQUE KEY.*$", RegexOptions.Singleline);
                var primaryKeyExceptionRegex = new Regex("^.*PRIMARY KEY.*$", RegexOptions.Singleline);

                if (uniqueExceptionRegex.IsMatch(knownExceptionMessage))
                {
                    knownException = new DBUniqueConstraintViolationException(sqlException);
                }
                else if (primaryKeyExceptionRegex.IsMatch(knownExceptionMessage))
                {
                    knownException = new DBPrimaryKeyConstraintViolationException(sqlException);
                }

                break;

            // A unique index violation
            case 2601:
                knownException = new DBUniqueIndexViolationException(sqlException);
                break;
        }

        return knownException != null;
    }

    internal static bool TryGetNewExceptionType(SqlException sqlException, out InnovatorDatabaseException knownException)
    {
        knownException = null;

        if (sqlException == null)
        {
            return false;
        }

        switch (sqlException.Number)
        {
            case 547: // The ALTER TABLE statement conflicted with the CHECK constraint
                // A CHECK conflict is treated as a required xProperty violation only when it names
                // the xp.XPROPERTYVALUES table and a _REQUIRED constraint.
                if (sqlException.Message.Contains("xp.XPROPERTYVALUES") && sqlException.Message.Contains("_REQUIRED"))
                {
                    knownException = new RequiredXPropertyConstraintViolationException(sqlException.Message, sqlException);
                }

                break;

            case 1919: // Column is of a type that is invalid to use as a key column in an index
                knownException = new PropertyTypeInvalidForUseAsIndexException(sqlException);
                break;

            case 209:
            case 50000: // custom error with Severity 16
                // Custom errors are passed through as AllowedSqlException, except the invalid
                // accessToken error, which is left unmapped.
                if (!sqlException.Message.Contains("Invalid accessToken argument was passed"))
                {
                    knownException = new AllowedSqlException(sqlException);
                }

                break;

            case 2628:
            case 8152:
                knownException = new DBStringOrBinaryDataViolationException(sqlException);
                break;

            case 515:
                knownException = new RequiredPropertyViolationException(sqlException);
                break;

            case 2705:
            case 4506:
            case 15335:
                knownException = new DuplicatedPropertyNameViolationException(sqlException);
                break;

            case 206:
            case 8114:
                knownException = new PropertyTypeChangeIsIncompatibleException(sqlException);
                break;
        }

        return knownException != null;
    }
}
