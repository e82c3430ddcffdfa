using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Threading;
using System.Xml;
using Aras.IOM;
using Aras.Mediator;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Licensing;

namespace Aras.Server.Replication;

/// <summary>
/// One pass over the replication queue. The NotStarted transactions whose not_before has come (a
/// manual pass also takes those with none, the jobs of Manual rules) are marked Pending and sent,
/// each to its target vault, which copies the file from the source vault and answers later through
/// ReplicationExecutionResult. A transaction whose target already holds the file's latest version
/// is discarded. MaxPending bounds the transactions pending at once, MaxBatch those sent in one
/// pass and VaultTimeout (seconds) each request to a vault.
/// </summary>
internal sealed class ProcessHandler : IActionHandler<Process>
{
    internal const string ReplicateFileAction = "ReplicateFile";

    private readonly ILicenseManager _licenseManager;
    private readonly Innovator _innovator;
    private readonly IVaultServer _vaultServer;
    private readonly ICacheVaultServer _cacheVaultServer;
    private readonly IServerEnvironment _serverEnvironment;
    private readonly ICacheInnovatorVariables _cacheVarInfo;
    private readonly ISessionI18nProvider _sessionI18NProvider;
    private readonly ISecurityPermissions _secPermissions;

    public ProcessHandler(
        ILicenseManager licenseManager,
        IServerConnection iomConnection,
        IVaultServer vaultServer,
        ICacheVaultServer cacheVaultServer,
        IServerEnvironment serverEnvironment,
        ICacheInnovatorVariables cacheVarInfo,
        ISessionI18nProvider sessionI18NProvider,
        ISecurityPermissions secPermissions)
    {
        _licenseManager = licenseManager;
        _innovator = new Innovator(iomConnection);
        _vaultServer = vaultServer;
        _cacheVaultServer = cacheVaultServer;
        _serverEnvironment = serverEnvironment;
        _cacheVarInfo = cacheVarInfo;
        _sessionI18NProvider = sessionI18NProvider;
        _secPermissions = secPermissions;
    }

    public void Invoke(Process action)
    {
        // The replication licence is checked before the queue is read; the vaults' results are
        // taken only once it has passed.
        Utils.HasSubscription = Utils.IsVaultReplicationLicenseValid(_licenseManager);

        SendDueTransactions(action);
    }

    /// <summary>
    /// The result holds the number of transactions sent: by the cycle's counter when the action
    /// carries one, else by this pass.
    /// </summary>
    internal void SendDueTransactions(Process action)
    {
        ReplicationQueueParameters? parameters = action.ReplicationQueueParameters;
        ISessionI18nContext i18nContext = _sessionI18NProvider.GetSessionI18nContext();
        string now = Utils.GetDateTimeStringForAml(DateTime.UtcNow, _innovator, i18nContext);

        int capacity = parameters?.MaxBatch > 0 ? parameters.MaxBatch : int.MaxValue;
        if (parameters?.MaxPending > 0)
        {
            capacity = Math.Min(capacity, parameters.MaxPending - GetTransactions(Utils.PendingStatus).Count);
        }

        int timeout = parameters?.VaultTimeout > 0 ? parameters.VaultTimeout * 1000 : Timeout.Infinite;

        int sent = 0;
        foreach (Item txn in GetTransactions(Utils.NotStartedStatus))
        {
            if (sent >= capacity)
            {
                break;
            }

            // not_before is written in the same neutral form as now (CalcNotBeforeTime), so the
            // two compare as text.
            string notBefore = txn.getProperty("not_before");
            if (string.IsNullOrEmpty(notBefore) ? !action.IsManual : string.CompareOrdinal(notBefore, now) > 0)
            {
                continue;
            }

            if (Send(txn, now, timeout, i18nContext))
            {
                sent++;
                action.TxnCounter?.Increment();
            }
        }

        Soap.MakeBordersImplementation(action.OutDom).InnerText =
            (action.TxnCounter?.GetCount() ?? sent).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The transaction is Pending before its request goes out, since a vault's result is taken
    /// only for a pending one. A vault that faults or can't be reached fails it, which puts it back
    /// in the queue while automatic attempts remain.
    /// </summary>
    private bool Send(Item txn, string now, int timeout, ISessionI18nContext i18nContext)
    {
        string fileId = txn.getProperty("file_id");
        string targetVaultId = txn.getProperty("to_vault");
        if (!Utils.IsFileStaleInVault(_innovator, fileId, targetVaultId, null))
        {
            Utils.UpdateTxn(_cacheVarInfo, txn, Utils.DiscardedStatus,
                "The target vault already holds the latest version of the file", i18nContext, _secPermissions);
            return false;
        }

        Item file = Utils.GetFile(_innovator, fileId);
        VaultInfo sourceVault = _cacheVaultServer.GetVaultInfo(txn.getProperty("from_vault"));
        VaultInfo targetVault = _cacheVaultServer.GetVaultInfo(targetVaultId);

        Utils.UpdateTxn(_cacheVarInfo, txn, Utils.PendingStatus, null, now, i18nContext, _secPermissions);

        string request = string.Format(CultureInfo.InvariantCulture,
            "<{0}><Item type='ReplicationTxn' id='{1}'><file_id>{2}</file_id><filename>{3}</filename>" +
            "<source_vault>{4}</source_vault><target_vault>{5}</target_vault></Item></{0}>",
            ReplicateFileAction, SecurityElement.Escape(txn.getID()), SecurityElement.Escape(fileId),
            SecurityElement.Escape(file.getProperty("filename")),
            SecurityElement.Escape(_serverEnvironment.TransformUrl(sourceVault.VaultUrlPattern)),
            SecurityElement.Escape(_serverEnvironment.TransformUrl(targetVault.VaultUrlPattern)));
        XmlDocument answer = BaseXml.CreateNewXMLDocument();
        _vaultServer.SendRequestToVaultServer(targetVault, request.WrapInEnvelope(), ReplicateFileAction, answer, null, null, false, timeout);
        if (Soap.HasAnyFault(answer))
        {
            Utils.UpdateTxn(_cacheVarInfo, txn, Utils.FailedStatus, Soap.GetFaultString(answer), i18nContext, _secPermissions);
        }

        return true;
    }

    private List<Item> GetTransactions(string status)
    {
        Item query = _innovator.newItem("ReplicationTxn", "get");
        query.setAttribute("select", "from_vault, to_vault, file_id, not_before, execution_attempt, locked_by_id");
        query.setAttribute("orderBy", "not_before");
        query.setProperty("replication_status", status);
        Item result = query.apply();

        var transactions = new List<Item>();
        if (result.isEmpty())
        {
            return transactions;
        }

        if (result.isError())
        {
            throw new ReplicationException(result);
        }

        for (int i = 0; i < result.getItemCount(); i++)
        {
            transactions.Add(result.getItemByIndex(i));
        }

        return transactions;
    }
}
