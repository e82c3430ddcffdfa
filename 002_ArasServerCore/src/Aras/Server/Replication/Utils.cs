/*
 * Shared helpers for vault replication. They read a file's Located items to decide which vaults
 * hold its newest version, update a replication transaction's status under a temporary lock with
 * retry handling, and lock or unlock items with elevated identities. They also format UTC times
 * for AML, fetch a File and consume the replication license. GetAllLocated results can be passed
 * into IsFileStaleInVault and GetFirstNotStaleVault so one query serves several checks. The status
 * constants are the values written to replication_status.
 */
using System;
using System.Globalization;
using System.Security;
using System.Security.Principal;
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Licensing;
using static System.String;
using static Aras.VisualBasic.CompilerServices.Conversions;
using static Aras.VisualBasic.CompilerServices.Operators;
using Innovator = Aras.IOM.Innovator;

namespace Aras.Server.Replication
{
    internal static class Utils
    {
        internal const string NotStartedStatus = "NotStarted";
        internal const string PendingStatus = "Pending";
        internal const string DiscardedStatus = "Discarded";
        internal const string CompletedStatus = "Completed";
        internal const string FailedStatus = "Failed";
        internal const string MaxAutomaticReplicationAttemptsVar = "MaxAutomaticReplicationAttempts";
        internal const string RemoveReplicationLogOnRerunVar = "RemoveReplicationLogOnRerun";

        /// <summary>
        /// Upper bound on the configured retry count; larger settings are reduced to 5.
        /// </summary>
        private const int MaxExecutionAttempts = 5;

        internal static bool HasSubscription;

        /// <summary>
        /// A vault is current only when it has a Located row whose file_version equals the highest
        /// file_version among all rows. For example, with versions 3 and 5 the vault at 3 is stale
        /// and the one at 5 is current, and a vault with no row is stale. Vault ids are compared
        /// ignoring case. Passing null makes the method query the rows itself.
        /// </summary>
        internal static bool IsFileStaleInVault(Innovator innovator, string fileId, string vaultId, Item allLocated)
        {
            if (allLocated is null)
            {
                allLocated = GetAllLocated(innovator, fileId);
            }

            long maxFileVersion = 0;
            Item vaultLocatedItem = null;

            for (var i = 0; i < allLocated.getItemCount(); i++)
            {
                var curLocatedItem = allLocated.getItemByIndex(i);
                // increment maxIteration if iteration is greater
                var curLocatedVersion = long.Parse(curLocatedItem.getProperty("file_version"), NumberStyles.Integer, CultureInfo.InvariantCulture);
                if (curLocatedVersion > maxFileVersion)
                {
                    maxFileVersion = curLocatedVersion;
                }
                if (string.Equals(vaultId, curLocatedItem.getRelatedItem().getID(), StringComparison.OrdinalIgnoreCase))
                {
                    vaultLocatedItem = curLocatedItem;
                }
            }

            if (vaultLocatedItem != null && maxFileVersion == long.Parse(vaultLocatedItem.getProperty("file_version"), NumberStyles.Integer, CultureInfo.InvariantCulture))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Returns the vault of the Located row with the highest file_version. On ties the earliest
        /// row wins, since only a strictly larger value replaces the current choice. A file_version
        /// that does not parse counts as long.MaxValue, so such a row beats any numeric one.
        /// </summary>
        internal static string GetFirstNotStaleVault(Innovator innovator, string fileId, Item allLocated)
        {
            if (allLocated is null)
            {
                allLocated = GetAllLocated(innovator, fileId);
            }

            long maxFileVersion = 0;
            Item maxLocatedItem = null;

            for (var i = 0; i < allLocated.getItemCount(); i++)
            {
                var curLocatedItem = allLocated.getItemByIndex(i);

                if (!long.TryParse(curLocatedItem.getProperty("file_version"), out var curLocatedVersion))
                {
                    curLocatedVersion = long.MaxValue;
                }

                if (curLocatedVersion > maxFileVersion)
                {
                    maxFileVersion = curLocatedVersion;
                    maxLocatedItem = curLocatedItem;
                }
            }

            return maxLocatedItem.getRelatedItemID();
        }

        /// <summary>
        /// Gets each Located relationship of the file with its file_version and vault in
        /// related_id. An error result is thrown as ReplicationException.
        /// </summary>
        internal static Item GetAllLocated(Innovator innovator, string fileId)
        {
            var locatedGet = innovator.newItem("Located", "get");
            locatedGet.setAttribute("select", "file_version, related_id");
            locatedGet.setProperty("source_id", fileId);

            locatedGet = locatedGet.apply();

            if (locatedGet.isError())
            {
                throw new ReplicationException(locatedGet);
            }

            return locatedGet;
        }

        /// <summary>
        /// Same as the full overload, without setting start_time.
        /// </summary>
        internal static void UpdateTxn(ICacheInnovatorVariables cacheVarInfo, Item aTxn, string status, string errMsg, ISessionI18nContext sessionI18NContext, ISecurityPermissions permissions)
        {
            UpdateTxn(cacheVarInfo, aTxn, status, errMsg, null, sessionI18NContext, permissions);
        }

        /// <summary>
        /// Writes the status and error message through a separate update item. It takes the item
        /// lock under the Administrators identity, first removing a lock held by another user, then
        /// applies the update. In finally it releases the lock it took, before the elevation ends.
        /// A Failed status becomes NotStarted with execution_attempt raised by one while attempts
        /// remain, and final states get an end_time.
        /// </summary>
        internal static void UpdateTxn(ICacheInnovatorVariables cacheVarInfo, Item aTxn, string status, string errMsg, string startTime, ISessionI18nContext sessionI18NProvider, ISecurityPermissions permissions)
        {
            var updExec = aTxn.newItem();
            updExec.loadAML(Format(CultureInfo.InvariantCulture, "<Item type='{0}' action='update' id='{1}'/>", SecurityElement.Escape(aTxn.getType()), SecurityElement.Escape(aTxn.getID())));

            // Copying locked_by_id onto the update item lets getLockStatus below read the lock
            // from this property.
            var lockedBy = aTxn.getProperty("locked_by_id");
            if (!IsNullOrEmpty(lockedBy))
            {
                updExec.setProperty("locked_by_id", lockedBy);
            }

            if (!IsNullOrEmpty(startTime))
            {
                updExec.setProperty("start_time", startTime);
            }

            var isLockedByMe = false;

            var grant = permissions.GrantIdentity(SysIdentities.Administrators);
            Item itemUnlockResult = null;

            try
            {
                var changeLockToManuallyBack = false;
                var needToLockItem = true;
                var lockStatus = updExec.getLockStatus();

                // Status 2 means locked by another user, so that lock is removed and a new one is
                // taken. Status 1 means already locked by the current user, so no lock is taken
                // and none is released at the end.
                if (lockStatus == 2)
                {
                    changeLockToManuallyBack = true;
                }
                else if (lockStatus == 1)
                {
                    needToLockItem = false;
                }

                if (changeLockToManuallyBack)
                {
                    itemUnlockResult = updExec.unlockItem();
                    if (itemUnlockResult.isError())
                    {
                        throw new ReplicationException("Failed to unlock replication txn: " + itemUnlockResult.getErrorString());
                    }
                }

                if (needToLockItem)
                {
                    var itemLockResult = updExec.lockItem();
                    if (itemLockResult.isError())
                    {
                        throw new ReplicationException("Failed to lock replication txn: " + itemLockResult.getErrorString());
                    }
                    // Only a lock taken by this call is released in finally.
                    isLockedByMe = updExec.getLockStatus() == 1;
                }

                if (CompareString(status, FailedStatus, false) == 0)
                {
                    // A missing or non-numeric execution_attempt counts as attempt 1.
                    if (!int.TryParse(aTxn.getProperty("execution_attempt"), out var executionAttempts))
                    {
                        executionAttempts = 1;
                    }

                    var maxAutoAttemptVar = cacheVarInfo.GetVarInfo(MaxAutomaticReplicationAttemptsVar, null);
                    // The cap comes from the MaxAutomaticReplicationAttempts variable. It defaults
                    // to 1 and is clamped to the range 1 to 5.
                    if (!int.TryParse(maxAutoAttemptVar == null ? "1" : maxAutoAttemptVar.Value, out var maxAutoAttempt))
                    {
                        maxAutoAttempt = 1;
                    }
                    else
                    {
                        if (maxAutoAttempt <= 0)
                        {
                            maxAutoAttempt = 1;
                        }
                        else if (maxAutoAttempt > MaxExecutionAttempts)
                        {
                            maxAutoAttempt = MaxExecutionAttempts;
                        }
                    }

                    // With a cap of 3, attempt 1 or 2 goes back to NotStarted as attempt 2 or 3,
                    // while attempt 3 stays Failed.
                    if (maxAutoAttempt > executionAttempts)
                    {
                        status = NotStartedStatus;
                        updExec.setProperty("execution_attempt", (executionAttempts + 1).ToString(CultureInfo.InvariantCulture));
                    }
                }

                updExec.setProperty("replication_status", status);

                // A null message is written as empty, replacing any earlier error_msg.
                if (errMsg == null)
                {
                    errMsg = string.Empty;
                }

                updExec.setProperty("error_msg", errMsg);

                // The comparison is case-sensitive. end_time is set only for final states, and the
                // check runs after a retry may have changed Failed to NotStarted.
                if (CompareString(status, CompletedStatus, false) == 0 ||
                    CompareString(status, FailedStatus, false) == 0 ||
                    CompareString(status, DiscardedStatus, false) == 0)
                {
                    updExec.setProperty("end_time", GetDateTimeStringForAml(DateTime.UtcNow, updExec.getInnovator(), sessionI18NProvider));
                }

                updExec.setAttribute("doGetItem", "0");
                var txnUpdate = updExec.apply();

                if (txnUpdate.isError())
                {
                    throw new ReplicationException(Format(CultureInfo.InvariantCulture, "Failed to update the replication transaction: '{0}'. Original error: {1}", updExec, txnUpdate.getErrorString()));
                }

                // The caller's item receives the status actually written, which can differ from
                // the one passed in.
                aTxn.setProperty("replication_status", status);
            }
            finally
            {
                // The unlock runs before the elevation ends, with the rights the lock was taken
                // under.
                if (isLockedByMe)
                {
                    itemUnlockResult = updExec.unlockItem();
                }

                grant?.Dispose();
            }

            // An unlock failure is reported only after the grant is disposed, and only when the
            // update itself did not throw.
            if (itemUnlockResult != null && itemUnlockResult.isError())
            {
                throw new ReplicationException("Failed to unlock replication txn after update: " + itemUnlockResult.getErrorString());
            }
        }

        /// <returns>
        /// 0 - in case of successful operation
        /// 1 is already locked error
        /// 2 could not lock error
        /// </returns>
        internal static int LockItem(Item item, bool acceptLockedByMe, ISecurityPermissions permissions)
        {
            int lockStatus;
            var administrators = Aras.Server.Security.Identity.GetByName("File Administrators");
            using (permissions.GrantIdentity(administrators))
            {
                lockStatus = item.fetchLockStatus();
            }

            if (lockStatus == 1)
            {
                return acceptLockedByMe ? 0 : 1;
            }
            if (lockStatus == 2)
            {
                return 1; /*lockedByOwner*/
            }

            using (permissions.GrantIdentity(SysIdentities.Administrators))
            {
                // Success is decided by the lock status check below, not by this call's result.
                item.lockItem();
            }

            if (item.getLockStatus() != 1)
            {
                return 2; /*didn't lock*/
            }

            return 0; /*success*/
        }

        internal static bool UnlockItem(Item item, ISecurityPermissions permissions)
        {
            // -1 makes the overload fetch the current lock state from the server.
            return UnlockItem(item, -1, permissions);
        }

        /// <summary>
        /// A lockStatus of 0 returns true without any call. Otherwise the unlock runs under the
        /// Administrators identity and counts as success only when the item then reports itself
        /// unlocked.
        /// </summary>
        internal static bool UnlockItem(Item item, int lockStatus, ISecurityPermissions permissions)
        {
            if (lockStatus == -1)
            {
                lockStatus = item.fetchLockStatus();
            }

            if (lockStatus == 0)
            {
                return true;
            }

            var administrators = Aras.Server.Security.Identity.GetByName("Administrators");
            using (permissions.GrantIdentity(administrators))
            {
                if (item.unlockItem().isError())
                {
                    return false;
                }
            }

            if (item.getLockStatus() != 0)
            {
                return false;
            }

            return true;
        }

        internal static string GetDateTimeStringForAml(DateTime dtutc, Innovator inn, ISessionI18nContext sessionI18NContext)
        {
            // Fields are zero-padded, so 9:05:03 becomes 09:05:03; milliseconds are dropped.
            var dts = Format(CultureInfo.InvariantCulture, "{0:D4}-{1:D2}-{2:D2}T{3:D2}:{4:D2}:{5:D2}", dtutc.Year, dtutc.Month, dtutc.Day, dtutc.Hour, dtutc.Minute, dtutc.Second);

            // When the session has a time zone, the string is converted through the Innovator's
            // session context.
            if (sessionI18NContext.GetTimeZone()!=null)
            {
                dts = inn.getI18NSessionContext().ConvertUtcDateTimeToNeutral(dts, "yyyy-MM-ddTHH:mm:ss");
            }
            return dts;
        }
        /// <summary>
        /// Fetches only filename and locked_by_id for the File with this id; an error result is
        /// thrown.
        /// </summary>
        internal static Item GetFile(Innovator innovator, string id)
        {
            var fileItem = innovator.newItem("File", "get");
            fileItem.setID(id);
            fileItem.setAttribute("select", "filename, locked_by_id");

            fileItem = fileItem.apply();
            if (fileItem.isError())
            {
                throw new ReplicationException(fileItem);
            }

            return fileItem;
        }

        /// <summary>
        /// Consumes a vault replication license. The method returns true whenever ConsumeLicense
        /// returns, so a failure can only appear as an exception.
        /// </summary>
        internal static bool IsVaultReplicationLicenseValid(ILicenseManager licenseManager)
        {
            licenseManager.ConsumeLicense("Aras.VaultReplication");
            return true;
        }
    }
}
