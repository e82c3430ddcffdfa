/*
 * Deletes expired identity-list rows from the database in batches. CanExecute runs an EXISTS query
 * that reports whether any IDENTITY_LIST_INFO row is older than the cutoff. Execute deletes up to
 * BatchSize of the oldest such ids from both IDENTITY_LIST and IDENTITY_LIST_INFO. Both methods
 * compute the cutoff as UtcNow minus DatabaseRecordExpirationInterval, and both report that batch
 * execution is supported.
 */
using System;
using System.Globalization;

using Aras.Server.Core.Application.IdentityList.Configuration;

namespace Aras.Server.Core.Application.IdentityList.ClearExpiredRecords
{
    class DatabaseCommand : DbCommand
    {
        /// <summary>
        /// ClearExpiredRecords.Command passes this key to ExclusiveDbCommandInvoker when it runs
        /// this command.
        /// </summary>
        internal const string LockKey = "8B54BD18-4172-46E6-860A-3AA41A7909BB";

        private const string BatchSizeParameter = "@batchSize";
        private const string ExpiredTimeBound = "@expiredTimeBound";

        private const string ExpiredRowsExistValueString = "expiredRowsExist";

        /// <summary>
        /// Lazy defers the configuration query until Execute or CanExecute first needs it, then
        /// reuses that result for the life of the instance.
        /// </summary>
        private readonly Lazy<Configuration.Configuration> _configurationLazy;

        private Configuration.Configuration Configuration => _configurationLazy.Value;

        private static string DeleteExpiredIdentityListRecordsSql { get; } = @"SET DEADLOCK_PRIORITY LOW

IF OBJECT_ID('tempdb..#IDENTITY_LIST_IDS') IS NOT NULL 
BEGIN 
	DROP TABLE #IDENTITY_LIST_IDS 
END 

CREATE TABLE #IDENTITY_LIST_IDS (IDENTITY_LIST_ID CHAR(32) COLLATE database_default PRIMARY KEY) 

INSERT INTO #IDENTITY_LIST_IDS
SELECT TOP(@batchSize) IDENTITY_LIST_ID
FROM application.IDENTITY_LIST_INFO WITH (FORCESEEK, XLOCK, HOLDLOCK)
WHERE LAST_ACTIVITY_TIME < @expiredTimeBound
ORDER BY LAST_ACTIVITY_TIME

IF EXISTS(SELECT * FROM #IDENTITY_LIST_IDS)
BEGIN

	DELETE IdentityList FROM
	(
		SELECT * 
		FROM application.IDENTITY_LIST WITH (FORCESEEK)
		WHERE IDENTITY_LIST_ID IN (SELECT IDENTITY_LIST_ID FROM #IDENTITY_LIST_IDS)
	) AS IdentityList

	DELETE IdentityListInfo FROM 
	(
		SELECT *
		FROM application.IDENTITY_LIST_INFO WITH (FORCESEEK)
		WHERE IDENTITY_LIST_ID IN (SELECT IDENTITY_LIST_ID FROM #IDENTITY_LIST_IDS)
	) AS IdentityListInfo

END

DROP TABLE #IDENTITY_LIST_IDS";

        private static string _getExpiredIdentityListInfoRowsExistSql { get; } = @"SELECT 
	CASE WHEN EXISTS
	(
		SELECT 1
		FROM application.IDENTITY_LIST_INFO WITH (FORCESEEK)
		WHERE LAST_ACTIVITY_TIME < @expiredTimeBound
	) 
	THEN 1 ELSE 0 END AS expiredRowsExist";

        public DatabaseCommand(GetConfigurationQuery getConfigurationQuery)
        {
            _configurationLazy = new Lazy<Configuration.Configuration>(() => getConfigurationQuery.Ask(new Application.IdentityList.Configuration.Request()));
        }

        public override void Execute()
        {
            var expiredTimeBound = GetExpiredTimeBound();

            var parameters = new InnovatorDBCommandParameterCollection
            {
                { BatchSizeParameter, InnovatorDataType.integer_, Configuration.BatchSize },
                { ExpiredTimeBound, InnovatorDataType.date_, expiredTimeBound }
            };

            Database.ExecuteSQL(DeleteExpiredIdentityListRecordsSql, parameters);
        }

        public override bool CanExecute()
        {
            var expiredTimeBound = GetExpiredTimeBound();

            var parameters = new InnovatorDBCommandParameterCollection
            {
                { ExpiredTimeBound, InnovatorDataType.date_, expiredTimeBound }
            };

            bool expiredRowsExist;
            using (var set = Database.ExecuteSelectCommand(_getExpiredIdentityListInfoRowsExistSql, parameters))
            {
                // The query always returns one row holding 1 or 0 in expiredRowsExist, which is
                // converted here to true or false.
                expiredRowsExist = Convert.ToBoolean(set[ExpiredRowsExistValueString], CultureInfo.InvariantCulture);
            }

            return expiredRowsExist;
        }

        public override bool IsBatchExecutionSupported => true;

        private DateTime GetExpiredTimeBound()
        {
            return DateTime.UtcNow.Subtract(Configuration.DatabaseRecordExpirationInterval);
        }
    }
}
