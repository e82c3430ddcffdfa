/*
 * Drives the replication queue pass and the transaction update helper against an in-memory item
 * store that plays the database, then checks what each leaves behind. Items answers every
 * CallAction from its own XML, so the status, lock and start time changes made by the code under
 * test can be read back by id afterwards. The first test puts that store and fakes for the vault
 * services into the container and resolves the queue parameters through the action processor. It
 * then runs the send step directly and records every vault call. The second test checks that a
 * lock held by another user is taken and released inside the Administrators grant.
 */
using System.Xml;
using Aras.IOM;
using Aras.Mediator;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Replication;
using Aras.Tests.Core;
using Autofac;
using Xunit;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.Replication;

[Collection("Server configuration file")]
public class QueuePassTests
{
    /// <summary>
    /// Answers the item requests as the database would, from its own items: a get by the
    /// properties it gives, lock, unlock and update; a lock or unlock that MayLock refuses finds
    /// no item.
    /// </summary>
    private sealed class Items : IServerConnection
    {
        /// <summary>
        /// Each answer is wrapped in a SOAP envelope so it reads like a server response; no match
        /// becomes a fault rather than an empty Result.
        /// </summary>
        private const string Envelope = "<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body>{0}</SOAP-ENV:Body></SOAP-ENV:Envelope>";
        private readonly XmlDocument _store = new();

        public Items(string items) => _store.LoadXml("<Items>" + items + "</Items>");

        /// <summary>
        /// Asked on every lock and unlock; returning false makes that call answer with the "No
        /// items found" fault, which is how the second test models a lock change outside the
        /// elevated grant.
        /// </summary>
        public Func<bool> MayLock { get; init; } = () => true;

        /// <summary>
        /// Finds a stored item by id for the assertions; the id goes straight into the XPath text,
        /// so it must be a plain id without quotes.
        /// </summary>
        public XmlElement this[string id] => (XmlElement)_store.SelectSingleNode($"//Item[@id='{id}']")!;

        public void CallAction(string actionName, XmlDocument inDom, XmlDocument outDom)
        {
            var request = inDom.DocumentElement!;
            // Matches on type, on id only when the request names one, and, for a get only, on
            // every property the request carries having the same text in the item; a get with no
            // properties returns every item of that type.
            var found = _store.DocumentElement!.ChildNodes.Cast<XmlElement>().Where(item =>
                item.GetAttribute("type") == request.GetAttribute("type")
                && (request.GetAttribute("id") == string.Empty || item.GetAttribute("id") == request.GetAttribute("id"))
                && (request.GetAttribute("action") != "get" || request.ChildNodes.Cast<XmlElement>().All(p => item[p.Name]?.InnerText == p.InnerText))).ToList();
            switch (request.GetAttribute("action"))
            {
                case "lock":
                case "unlock":
                    if (!MayLock())
                    {
                        found.Clear();
                        break;
                    }

                    // Lock stamps the connection's own user id and unlock empties it; only the
                    // first match changes.
                    SetProperty(found[0], "locked_by_id", request.GetAttribute("action") == "lock" ? getUserID() : string.Empty);
                    break;
                case "update":
                    // Copies every property of the request onto the first match, adding any
                    // element it lacks, so later gets and assertions see the update.
                    foreach (XmlElement property in request.ChildNodes)
                    {
                        SetProperty(found[0], property.Name, property.InnerText);
                    }

                    break;
            }

            // Zero matches give a fault, which the caller sees as a failed request; otherwise all
            // matches come back in one Result.
            outDom.LoadXml(string.Format(Envelope, found.Count == 0
                ? "<SOAP-ENV:Fault><faultcode>0</faultcode><faultstring>No items found.</faultstring></SOAP-ENV:Fault>"
                : "<Result>" + string.Concat(found.Select(item => item.OuterXml)) + "</Result>"));
        }

        /// <summary>
        /// Reuses the existing property element or appends a new one, so repeated updates never
        /// duplicate a property.
        /// </summary>
        private static void SetProperty(XmlElement item, string name, string value)
        {
            (item[name] ?? item.AppendChild(item.OwnerDocument.CreateElement(name))!).InnerText = value;
        }

        public string getUserID() => "AGENT";
        public string GetValidateUserXmlResult() => string.Empty;
        public string getFileUrl(string fileId, UrlType type) => throw new NotSupportedException();
    }

    /// <summary>
    /// Builds a queued transaction that always comes from V1 and starts unlocked; a null notBefore
    /// leaves the property out altogether rather than empty.
    /// </summary>
    private static string Txn(string id, string status, string notBefore, string file, string toVault) =>
        $"<Item type='ReplicationTxn' id='{id}'><replication_status>{status}</replication_status>{(notBefore == null ? "" : $"<not_before>{notBefore}</not_before>")}"
        + $"<file_id>{file}</file_id><from_vault>V1</from_vault><to_vault>{toVault}</to_vault><locked_by_id/></Item>";

    /// <summary>
    /// One copy of a file in a vault at a version; the id joins file and vault, e.g. F1 and V2 give
    /// F1V2, so each pair gets its own id.
    /// </summary>
    private static string Located(string file, string vault, int version) =>
        $"<Item type='Located' id='{file}{vault}'><source_id>{file}</source_id><related_id type='Vault'>{vault}</related_id><file_version>{version}</file_version></Item>";

    [Fact]
    public void APassSendsTheDueTransactionsWithinItsBoundsAndDiscardsThoseAlreadyReplicated()
    {
        // The queue as the database orders it by not_before (none first); one transaction is
        // pending already. F1 is newest in V1 only; F2 is current in both V1 and V2.
        var items = new Items(Txn("P0", "Pending", "2000-01-01T00:00:00", "F1", "V2")
            + Txn("T3", "NotStarted", null, "F1", "V2")
            + Txn("T1", "NotStarted", "2000-01-01T00:00:00", "F1", "V2")
            + Txn("T4", "NotStarted", "2000-01-01T00:05:00", "F2", "V2")
            + Txn("T5", "NotStarted", "2000-01-01T00:10:00", "F1", "V3")
            + Txn("T6", "NotStarted", "2000-01-01T00:20:00", "F1", "V3")
            + Txn("T2", "NotStarted", "2999-01-01T00:00:00", "F1", "V2")
            + Located("F1", "V1", 2) + Located("F1", "V2", 1) + Located("F2", "V1", 3) + Located("F2", "V2", 3)
            + "<Item type='File' id='F1'><filename>drawing.pdf</filename></Item>");
        // Each entry records target vault id, action, timeout argument and the item sent, in call
        // order.
        var sent = new List<string>();
        var i18nContext = Fake.Of<ISessionI18nContext>((m, a) => null);
        using var container = RequestScopeTests.BuildContainer(builder =>
        {
            builder.RegisterInstance(items).As<IServerConnection>();
            builder.RegisterInstance(Fake.Of<ISessionI18nProvider>((m, a) => i18nContext)).As<ISessionI18nProvider>();
            builder.RegisterInstance(Fake.Of<ISecurityPermissions>((m, a) => null)).As<ISecurityPermissions>();
            // Hands back its first argument unchanged for any call.
            builder.RegisterInstance(Fake.Of<IServerEnvironment>((m, a) => a![0])).As<IServerEnvironment>();
            // Gives every vault id an info record carrying that same id, so the recorded entries
            // name the target vault by the id used in the queue.
            builder.RegisterInstance(Fake.Of<ICacheVaultServer>((m, a) => new VaultInfo((string)a![0]!, "", $"http://127.0.0.1/{a[0]}/vault"))).As<ICacheVaultServer>();
            // Plays the vault: records the call and answers with a bare Done document so the send
            // is accepted.
            builder.RegisterInstance(Fake.Of<IVaultServer>((m, a) =>
            {
                var request = new XmlDocument();
                request.LoadXml((string)a![1]!);
                sent.Add($"{((VaultInfo)a[0]!).Id} {a[2]} {a[7]} {request.SelectSingleNode("//Item")!.OuterXml}");
                ((XmlDocument)a[3]!).LoadXml("<Done/>");
                return null;
            })).As<IVaultServer>();
        });
        using var scope = container.BeginLifetimeScope();
        var request = new XmlDocument();
        // Bounds the pass to two sends and three pending transactions, with a vault timeout of 30
        // that reaches the vault call as 30000.
        request.LoadXml("<ProcessReplicationQueue><max_batch>2</max_batch><max_pending>3</max_pending><vault_timeout>30</vault_timeout></ProcessReplicationQueue>");
        // The parameters are read through the action processor from the request, rather than built
        // by hand.
        var parameters = scope.Resolve<IActionProcessor>().Process(new GetQueueParameters(request));
        var outDom = new XmlDocument();

        // What the queue pass runs once its licence check has passed.
        ((ProcessHandler)scope.Resolve<IActionHandler<Process>>()).SendDueTransactions(new Process(outDom, new ProcessTxnCounter(), parameters));

        // Only T1 and T5 go out: T4's file is already at version 3 in both vaults, T2 is not yet
        // due, and after two sends the batch bound of 2 is met while P0 plus the two sends reach
        // the pending bound of 3, so T6 waits.
        Assert.Equal(new[]
        {
            "V2 ReplicateFile 30000 <Item type=\"ReplicationTxn\" id=\"T1\"><file_id>F1</file_id><filename>drawing.pdf</filename><source_vault>http://127.0.0.1/V1/vault</source_vault><target_vault>http://127.0.0.1/V2/vault</target_vault></Item>",
            "V3 ReplicateFile 30000 <Item type=\"ReplicationTxn\" id=\"T5\"><file_id>F1</file_id><filename>drawing.pdf</filename><source_vault>http://127.0.0.1/V1/vault</source_vault><target_vault>http://127.0.0.1/V3/vault</target_vault></Item>",
        }, sent);
        // Sent transactions become Pending, the already replicated one is Discarded, and the rest
        // keep NotStarted.
        Assert.Equal(new[] { "Pending", "Pending", "Discarded", "NotStarted", "NotStarted", "NotStarted" },
            new[] { "T1", "T5", "T4", "T3", "T6", "T2" }.Select(id => items[id]["replication_status"]!.InnerText));
        // A sent transaction gets a start time when its status is written.
        Assert.False(string.IsNullOrEmpty(items["T1"]["start_time"]?.InnerText));
        // The lock taken to write the update is released again, leaving no owner behind.
        Assert.Equal(string.Empty, items["T1"]["locked_by_id"]!.InnerText);
        // The response's result is the count of transactions sent.
        Assert.Equal("2", Soap.GetResultNodeFromResponse(outDom)!.InnerText);
    }

    [Fact]
    public void AnUpdateThatTookTheLockOverAsAdministratorsReleasesItAsAdministrators()
    {
        // Only the Administrators grant may change the lock of a transaction held by another user.
        var elevated = false;
        // The transaction starts locked by another user, and MayLock follows the grant flag, so a
        // lock or unlock outside the grant fails.
        var items = new Items(Txn("T1", "NotStarted", null, "F1", "V2").Replace("<locked_by_id/>", "<locked_by_id>OTHER</locked_by_id>")) { MayLock = () => elevated };
        // Any permission call opens the grant and returns a handle whose disposal closes it, so
        // elevated is true only between the two.
        var permissions = Fake.Of<ISecurityPermissions>((m, a) =>
        {
            elevated = true;
            return Fake.Of<IDisposable>((_, _) => elevated = false);
        });
        var txn = new Innovator(items).newItem();
        txn.loadAML(items["T1"].OuterXml);

        // Only the transaction, the new status and the permissions are passed; the other arguments
        // are null.
        Aras.Server.Replication.Utils.UpdateTxn(null, txn, Aras.Server.Replication.Utils.PendingStatus, null, null, permissions);

        Assert.Equal("Pending", items["T1"]["replication_status"]!.InnerText);
        // If either lock change ran after the grant closed, the fake would refuse it and
        // locked_by_id would stay OTHER or keep the AGENT stamp, so an empty value shows both ran
        // inside the grant.
        Assert.Equal(string.Empty, items["T1"]["locked_by_id"]!.InnerText);
    }
}
