/*
 * Turns a replication request into ReplicationTxn items. Process consumes the vault replication
 * license, reads the request item's event and its id or comma-separated idlist, and runs DoProcess
 * once per file id. DoProcess picks a source vault that holds the file's newest version, collects
 * the active ReplicationRule items for that vault and event that pass the identity and file type
 * checks, and hands each rule to CreateReplicationTxns, which adds one transaction per target
 * vault. For onDemand requests the single target is the user's highest read priority vault, which
 * Process stores in a field before any file is handled, so later steps depend on Process having
 * set it first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Licensing;
using static System.String;
using Innovator = Aras.IOM.Innovator;

namespace Aras.Server.Replication
{
    internal class RequestProcessor : IRequestProcessor
    {
        /// <summary>
        /// Set by Process only when the event is onDemand. DoProcess skips a file whose source
        /// vault equals it, and CreateReplicationTxns uses it as the only target of onDemand rules.
        /// </summary>
        private string _vaultWithHighestReadPriority;
        private readonly IErrorLookup _errorLookup;
        private readonly IGetItem _getItem;
        private readonly Innovator _innovator;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly ISessionI18nProvider _sessionI18NProvider;
        private readonly ILicenseManager _licenseManager;
        private readonly ISecurityPermissions _secPermissions;

        public RequestProcessor(IErrorLookup errorLookup, IGetItem getItem, IServerConnection iomConnection, ILicenseManager licenseManager, ILogonUserInfo logonUserInfo, ISessionI18nProvider sessionI18NProvider, ISecurityPermissions secPermissions)
        {
            _errorLookup = errorLookup;
            _getItem = getItem;
            _logonUserInfo = logonUserInfo;
            _sessionI18NProvider = sessionI18NProvider;
            _licenseManager = licenseManager;
            // Every IOM query and add in this class goes through this Innovator, built over the
            // connection passed in.
            _innovator = new Innovator(iomConnection);
            _secPermissions = secPermissions;
        }

        public void Process(XmlDocument inDom)
        {
            // IsVaultReplicationLicenseValid returns true whenever ConsumeLicense returns, so only
            // an exception from the license manager can stop the request here.
            Utils.IsVaultReplicationLicenseValid(_licenseManager);

            var soap = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            var initiatingEvent = soap.GetAttribute("event");

            // A missing or empty event is treated as onEvent, which enables the fallback vault
            // search in FindSourceVault.
            if (IsNullOrEmpty(initiatingEvent))
            {
                initiatingEvent = "onEvent";
            }
            else if (string.Equals(initiatingEvent, "onDemand", StringComparison.Ordinal))
            {
                // Looked up once, before any file is handled, because every file in the request
                // belongs to the same logged-on user.
                _vaultWithHighestReadPriority = GetVaultWithHighestReadPriority();
            }

            var idList = soap.GetAttribute("idlist");

            if (!IsNullOrEmpty(idList))
            {
                // Each list entry becomes the item's id in turn and is processed separately. For
                // example, "A,B" calls DoProcess with A and then with B, leaving id set to B
                // afterwards. Entries are not trimmed, so spaces stay part of the id.
                soap.RemoveAttribute("idlist");
                var ids = idList.Split(',');

                for (var index = 0; index < ids.Length; ++index)
                {
                    soap.SetAttribute("id", ids[index]);
                    DoProcess(soap, ids[index], initiatingEvent);
                }
            }
            else
            {
                var id = soap.GetAttribute("id");
                DoProcess(soap, id, initiatingEvent);
            }
        }

        private void DoProcess(XmlNode item, string fileId, string initiatingEvent)
        {
            var sourceVaultId = FindSourceVault(item, fileId, initiatingEvent);

            // When no usable source vault is found, nothing is replicated for this file.
            if (IsNullOrEmpty(sourceVaultId))
            {
                return;
            }

            // An onDemand request whose source is already the user's preferred read vault needs no
            // copy.
            if (string.Equals(initiatingEvent, "onDemand", StringComparison.Ordinal) &&
                string.Equals(sourceVaultId, _vaultWithHighestReadPriority, StringComparison.Ordinal))
            {
                return;
            }

            // The rules come back keyed by rule id, and each rule can create several transactions.
            var rules = FindMatchingReplicationRules(fileId, sourceVaultId, initiatingEvent);

            foreach (var rule in rules)
            {
                CreateReplicationTxns(fileId, rule.Value, sourceVaultId);
            }
        }

        /// <summary>
        /// Checks the vaults listed in the request's Located relationships in document order and
        /// returns the first one where the file is not stale. The Located query runs once and is
        /// shared by all the checks. Only onEvent falls back to whichever located vault has the
        /// highest file_version. For onDemand and any other event this method returns null in that
        /// case.
        /// </summary>
        private string FindSourceVault(XmlNode item, string fileId, string initiatingEvent)
        {
            var allLocated = Utils.GetAllLocated(_innovator, fileId);

            foreach (XmlElement vault in item.SelectNodes("Relationships/Item[@type='Located']/related_id/Item[@type = 'Vault']"))
            {
                var vaultId = vault.GetAttribute("id");

                if (Utils.IsFileStaleInVault(_innovator, fileId, vaultId, allLocated) == false)
                {
                    return vaultId;
                }
            }

            if (!string.Equals(initiatingEvent, "onEvent", StringComparison.Ordinal))
            {
                return null;
            }

            return Utils.GetFirstNotStaleVault(_innovator, fileId, allLocated);
        }

        /// <summary>
        /// Queries active rules whose source vault and initiator_type match, together with their
        /// file type and target vault relationships. A rule is kept only when three conditions
        /// hold. First, outside onDemand it must have at least one target vault. Second, the
        /// identity list must contain its related item id. Third, it must either list no file types
        /// or list one equal to the file's file_type. For example, a rule with file types X and Y
        /// matches a file of type Y.
        /// </summary>
        private Dictionary<string, Item> FindMatchingReplicationRules(string fileId, string sourceVaultId, string initiatingEvent)
        {
            var isOnDemandEvent = string.Equals(initiatingEvent, "onDemand", StringComparison.Ordinal);

            var fileTypeOfAFile = _getItem.GetItemByCriteria("File", CriteriaType.Id, fileId, "file_type");
            var fileTypeItem = Soap.GetNotNullResponseItem(fileTypeOfAFile, _errorLookup);
            // This value is compared below with the related_id of each ReplicationRuleFileType.
            var fileType = BaseXml.GetNodeElement(fileTypeItem, "file_type");

            var replicationRule = _innovator.newItem("ReplicationRule", "get");
            replicationRule.setAttribute("select", "initiator_type, replication_mode, replication_time, related_id(id)");
            replicationRule.setAttribute("expandRelated", "0");
            replicationRule.setProperty("source_id", sourceVaultId);
            replicationRule.setProperty("is_active", "1");
            replicationRule.setProperty("initiator_type", initiatingEvent);

            var ruleFileTypeAml = _innovator.newItem("ReplicationRuleFileType", "get");
            ruleFileTypeAml.setAttribute("select", "related_id(id)");
            replicationRule.addRelationship(ruleFileTypeAml);

            var ruleTargetVaultAml = _innovator.newItem("ReplicationRuleTargetVault", "get");
            ruleTargetVaultAml.setAttribute("select", "related_id(id)");
            replicationRule.addRelationship(ruleTargetVaultAml);

            replicationRule = replicationRule.apply();
            // An error whose code is "0" is not thrown. Any other error stops the whole request
            // with a ReplicationException.
            if (replicationRule.isError() && !string.Equals(replicationRule.getErrorCode(), "0", StringComparison.Ordinal))
            {
                throw new ReplicationException(replicationRule);
            }
            var replicationRulesCount = replicationRule.getItemCount();
            var res = new Dictionary<string, Item>(replicationRulesCount);

            for (var i = 0; i < replicationRulesCount; ++i)
            {
                var rule = replicationRule.getItemByIndex(i);
                // onDemand rules need no target vault relationships, because their target comes
                // from the user's read priority.
                if (!isOnDemandEvent && rule.getRelationships("ReplicationRuleTargetVault").getItemCount() == 0)
                {
                    continue;
                }

                // Rules whose related item id is not in the current identity list are skipped.
                var hasAccess = _secPermissions.IdentityListHasId(new[] { rule.getRelatedItemID() });
                if (!hasAccess)
                    continue;

                var ruleFileType = rule.getRelationships("ReplicationRuleFileType");
                var ruleFileTypeCount = ruleFileType.getItemCount();
                // A rule that lists no file types applies to every file.
                var allow = ruleFileTypeCount == 0;

                for (var j = 0; j <= ruleFileTypeCount - 1; j++)
                {
                    if (string.Equals(ruleFileType.getItemByIndex(j).getRelatedItemID(), fileType, StringComparison.Ordinal))
                    {
                        allow = true;
                    }
                }

                if (allow)
                {
                    res.Add(rule.getID(), rule);
                }
            }

            return res;
        }

        private void CreateReplicationTxns(string fileId, Item replicationRule, string sourceVaultId)
        {
            // The Administrators identity is granted for all transaction adds below. Disposing the
            // grant at the end of the using block removes it, including when an add throws.
            using (_secPermissions.GrantIdentity(SysIdentities.Administrators))
            {
                var initiatorType = replicationRule.getProperty("initiator_type");
                var targetVaults = new List<string>();

                // The targets are the preferred read vault for onDemand rules, and otherwise each
                // vault related through ReplicationRuleTargetVault.
                if (string.Equals(initiatorType, "onDemand", StringComparison.Ordinal))
                {
                    targetVaults.Add(_vaultWithHighestReadPriority);
                }
                else
                {
                    var targetVaultsAml = replicationRule.getRelationships("ReplicationRuleTargetVault");
                    for (var j = 0; j < targetVaultsAml.getItemCount(); j++)
                    {
                        targetVaults.Add(targetVaultsAml.getItemByIndex(j).getRelatedItemID());
                    }
                }

                foreach (var targetVaultId in targetVaults)
                {
                    CreateReplicationTxnForTargetVault(fileId, replicationRule, sourceVaultId, targetVaultId);
                }
            }
        }

        private void CreateReplicationTxnForTargetVault(string fileId, Item replicationRule, string sourceVaultId, string targetVaultId)
        {
            // A target equal to the source already holds the file, so no transaction is added for
            // it.
            if (string.Equals(sourceVaultId, targetVaultId, StringComparison.Ordinal))
            {
                return;
            }

            var replTxn = _innovator.newItem("ReplicationTxn", "add");
            // doGetItem 0 skips returning the added item, since only success or error is checked.
            replTxn.setAttribute("doGetItem", "0");
            replTxn.setProperty("from_vault", sourceVaultId);
            replTxn.setProperty("to_vault", targetVaultId);
            replTxn.setProperty("file_id", fileId);
            replTxn.setProperty("user_id", _logonUserInfo.ArasUserId);
            replTxn.setProperty("replication_status", Utils.NotStartedStatus);
            replTxn.setProperty("replication_rule", replicationRule.getID());

            // Manual rules leave not_before unset. Every other mode gets its time from
            // CalcNotBeforeTime.
            if (string.Equals(replicationRule.getProperty("replication_mode"), "Manual", StringComparison.Ordinal) == false)
            {
                replTxn.setProperty("not_before", CalcNotBeforeTime(replicationRule));
            }

            var replTxnApply = replTxn.apply();
            if (replTxnApply.isError())
            {
                throw new ReplicationException(replTxnApply);
            }
        }

        /// <summary>
        ///     Calculates "Not Before Time" and returns "Now" in Utc in case it is expired.
        /// </summary>
        private string CalcNotBeforeTime(Item replicationRule)
        {
            var nowTime = DateTime.UtcNow;
            var replicationMode = replicationRule.getProperty("replication_mode");

            if (string.Equals(replicationMode, "Manual", StringComparison.Ordinal))
            {
                return null;
            }

            // Immediate keeps the current UTC time. Delayed and Scheduled read replication_time as
            // HHMM, so "0130" gives 1 hour and 30 minutes. Any other mode parses the time but
            // still returns now.
            if (!string.Equals(replicationMode, "Immediate", StringComparison.Ordinal))
            {
                var time = replicationRule.getProperty("replication_time");
                if (time == null)
                {
                    // A missing replication_time counts as 0000.
                    time = "0000";
                }

                double hours;
                double min;

                // A time shorter than four characters or not numeric makes Substring or Parse
                // throw, and then both parts fall back to zero. Math.Abs turns a leading minus
                // into a positive value.
                try
                {
                    hours = Math.Abs(double.Parse(time.Substring(0, 2), NumberStyles.Integer, CultureInfo.InvariantCulture));
                    min = Math.Abs(double.Parse(time.Substring(2, 2), NumberStyles.Integer, CultureInfo.InvariantCulture));

                }
                catch (Exception)
                {
                    hours = 0;
                    min = 0;
                }

                // Delayed adds the span to now, so 0130 at 10:00 UTC gives 11:30 UTC. Hours above
                // 23 are allowed here; for example, 4800 means two days.
                if (string.Equals(replicationMode, "Delayed", StringComparison.Ordinal))
                {
                    nowTime = nowTime.AddHours(hours);
                    nowTime = nowTime.AddMinutes(min);
                }
                else if (string.Equals(replicationMode, "Scheduled", StringComparison.Ordinal))
                {
                    // Scheduled needs a valid clock time, so out-of-range values fall back to
                    // midnight.
                    if (hours > 23 || min > 59)
                    {
                        hours = 0;
                        min = 0;
                    }

                    // A slot that has already passed today moves to tomorrow. With 1400, a run at
                    // 14:10 gives tomorrow 14:00 and a run at 13:50 gives today 14:00. At exactly
                    // 14:00 the minute is not greater, so today 14:00 is kept.
                    if (nowTime.Hour > hours ||
                        (nowTime.Hour == Convert.ToInt32(hours) && nowTime.Minute > Convert.ToInt32(min)))
                    {
                        nowTime = nowTime.AddDays(1);
                    }

                    // Seconds are set to zero, so a slot in the current minute lands at or just
                    // before now.
                    nowTime = new DateTime(nowTime.Year, nowTime.Month, nowTime.Day, Convert.ToInt32(hours),
                        Convert.ToInt32(min), 0,
                        DateTimeKind.Utc);
                }
            }

            // GetDateTimeStringForAml converts the time to the session's time zone when one is
            // set.
            return Utils.GetDateTimeStringForAml(nowTime, _innovator, _sessionI18NProvider.GetSessionI18nContext());
        }

        /// <summary>
        /// Reads the logged-on user's ReadPriority relationships and returns the related vault with
        /// the smallest priority number. For example, priorities 3, 1 and 2 pick the vault with 1.
        /// On ties the first one read wins, because only a strictly smaller number replaces it.
        /// With no ReadPriority items it returns the user's default_vault.
        /// </summary>
        private string GetVaultWithHighestReadPriority()
        {
            // The user id is XML-escaped before it goes into the AML attribute.
            var aml = Format(CultureInfo.InvariantCulture, "<Item type='User' id='{0}' select='default_vault' config_path='ReadPriority' levels='1' action='get'/>", SecurityElement.Escape(_logonUserInfo.ArasUserId));
            var request = _innovator.newItem();
            request.loadAML(aml);

            var response = request.apply();
            if (response.isError())
            {
                throw new ReplicationException("RequestProcessor: Failed to execute AML:\\n " + aml + "\\n\\nError: " + response.getErrorString());
            }

            // read priority relationship items
            var readPriorityItems = response.getRelationships("ReadPriority");
            var itemCount = readPriorityItems.getItemCount();
            if (itemCount > 0)
            {
                string vaultId = null;
                var priority = int.MaxValue; // lowest readpriority has highest number

                for (var i = 0; i < itemCount; i++)
                {
                    var readPriorityItem = readPriorityItems.getItemByIndex(i);
                    // priority must parse as an integer, or int.Parse throws and the whole request
                    // fails.
                    var itemPriority = int.Parse(readPriorityItem.getProperty("priority"), NumberStyles.Integer, CultureInfo.InvariantCulture);

                    if (priority > itemPriority)
                    {
                        priority = itemPriority;
                        vaultId = readPriorityItem.getRelatedItemID();
                    }
                }
                return vaultId;
            }

            return response.getProperty("default_vault");
        }
    }
}
