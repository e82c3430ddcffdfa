/*
 * Carries out vault-side replication requests. The constructor turns the incoming request document
 * into an IOM Item, and both entry points read that Item. ProcessVaultAction saves the vault token
 * from a request header and applies the request as an item or as AML. When that succeeds, it
 * appends the id and filename of each added, created or skipped File to the response message.
 * Process finishes a replication transaction: after a subscription check it takes a process-wide
 * lock and a database row lock, confirms the ReplicationTxn is still Pending, records the file on
 * the target vault's Located row when the status is Completed, and then updates the transaction.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Aras.Net;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Replication
{
	internal class VaultResponseProcessor : Aras.Server.Core.IVaultResponseProcessor
	{
        /// <summary>
        /// Name of the request header whose decoded value is passed to the vault helper as the
        /// vault token.
        /// </summary>
        private const string VaultTokenHeader = "VAULTTOKEN";

		private readonly IApplyAml _applyAml;
		private readonly IApplyItem _applyItem;
		private readonly Aras.Server.Core.ICacheInnovatorVariables _cacheVarInfo;
		private readonly Aras.Server.Core.IInnovatorContext _contextII;
		private readonly Aras.Server.Core.IDatabase _database;
		private readonly IErrorLookup _errorLookup;
		private readonly ILogger<VaultResponseProcessor> _logger;
		private readonly Core.IVaultServerHelper _vaultServerHelper;
		private readonly Core.ISessionI18nProvider _sessionI18NProvider;
        private readonly Core.Abstractions.Internal.ISecurityPermissions _secPermissions;

        private readonly Innovator _innovator;
		/// <summary>
		/// The request as an IOM Item, built once in the constructor; its id is also the
		/// ReplicationTxn id used by CheckTxnStatus and the row lock.
		/// </summary>
		private readonly Item _request;
		/// <summary>
		/// Set by CheckTxnStatus to the fetched ReplicationTxn; the file lookup and
		/// UpdateFileLocated read it, so they must run after that call.
		/// </summary>
		private Item _transaction;
		/// <summary>
		/// File named by the transaction's file_id, loaded in DoProcess before UpdateFileLocated
		/// uses its id.
		/// </summary>
		private Item _file;

		/// <summary>
		/// Static, so every instance in the process shares it; DoProcess holds it for the whole
		/// check-and-update sequence.
		/// </summary>
		internal static object SyncObject = new object();


		public VaultResponseProcessor(
			XmlDocument inDom,
			IApplyAml applyAml,
			IApplyItem applyItem,
			Core.ICacheInnovatorVariables cacheVarInfo,
			Core.IInnovatorContext contextII,
			Core.IDatabase database,
            IServerConnection iomConnection,
			IErrorLookup errorLookup,
			ILoggerFactory loggerFactory,
			Core.IVaultServerHelper vaultServerHelper,
			Core.ISessionI18nProvider sessionI18NProvider,
            Core.Abstractions.Internal.ISecurityPermissions secPermissions)
		{
			_applyAml = applyAml;
			_applyItem = applyItem;
			_cacheVarInfo = cacheVarInfo;
			_contextII = contextII;
			_database = database;
			_errorLookup = errorLookup;
			_logger = loggerFactory.CreateLogger<VaultResponseProcessor>();
			_vaultServerHelper = vaultServerHelper;
			_sessionI18NProvider = sessionI18NProvider;
            _secPermissions = secPermissions;

            _innovator = new Innovator(iomConnection);
			_request = _innovator.newItem();
			// Later reads go through _request.dom rather than the inDom argument.
			_request.loadAML(inDom.DocumentElement.OuterXml);
		}

		public void ProcessVaultAction(XmlDocument outDom, string action)
		{
			XmlDocument inDom = _request.dom;
			var requestItem = Core.Soap.GetNotNullRequestItem(inDom, _errorLookup);

			// The token is stored before the request is applied below.
			_vaultServerHelper.EnsureAndSaveVaultToken(_contextII.GetDecodedHeader(VaultTokenHeader));

			// Ids come from the request, not the response: any File item anywhere in the document
			// with an id and an add, create or skip action. For example, a File with action='add'
			// inside a Document's relationships is included, but one with action='update' is not.
			var ids = requestItem.ParentNode.SelectNodes("//Item[@type='File' and @id and (@action = 'add' or @action = 'create' or @action = 'skip')]");
			var idsArr = new List<string>(ids.Count);
			foreach (XmlElement id in ids)
			{
				idsArr.Add(id.GetAttribute("id"));
			}

			// Ordinal, case-sensitive match: only the exact string 'VaultApplyItem' goes through
			// IApplyItem, and any other action, null included, goes through IApplyAml.
			if (string.Equals(action, "VaultApplyItem", StringComparison.Ordinal))
			{
				_applyItem.ApplyItem(inDom, outDom);
			}
			else
			{
				_applyAml.Apply(inDom, outDom);
			}

			// On a fault the response stays as the apply left it, and no File entries are added.
			if (Core.Soap.HasAnyFault(outDom))
			{
				return;
			}

			var messageElement = Core.Soap.GetMessageNode(outDom);

			// The collected ids become a parameterized criterion on the [ID] column, and its
			// SqlClause forms the WHERE clause of the File table query.
			var itemCriteria = new Core.ItemCriteria(_errorLookup, "[ID]", idsArr.ToArray());
			var parameters = new Core.InnovatorDBCommandParameterCollection(itemCriteria);
			var sql = "SELECT id, filename FROM " + _database.InnDatabase.GetTableName("File") + " WHERE " + itemCriteria.SqlClause;
			var result = _database.InnDatabase.ExecuteSelectCommand(sql, parameters);
			// Each row found appends one Item type='File' element with a filename property; an id
			// with no row adds nothing.
			while (!result.Eof)
			{
				var id = (string)result["id"];
				var filename = (string)result["filename"];

				var messageSubNode = Core.BaseXml.AppendNewNode(messageElement, "Item");
				messageSubNode.SetAttribute("id", id);
				messageSubNode.SetAttribute("type", "File");
				Core.XmlItem.SetItemProperty(messageSubNode, "filename", filename);

				result.MoveNext();
			}
		}

		public void Process(XmlDocument outDom)
		{
			_logger.LogInformation("Vault finished replication txn : {@request}", _request.dom);

			// Without a subscription the response gets a SOAP fault carrying the replication fault
			// code and a looked-up message, and the transaction is left untouched.
			if (Utils.HasSubscription == false)
			{
				_logger.LogWarning("Vault replication is supported only with a valid subscription");
				Core.Soap.SetErrorMessage(outDom, Core.ReplicationException.FaultCodeValue, _errorLookup.Lookup("NoValidSubscription"));
				return;
			}

			Core.Soap.MakeBordersImplementation(outDom);

			DoProcess();
		}

		private void DoProcess()
		{
			// The monitor serializes callers within this process; the UPDLOCK query inside it
			// serializes callers on the same database row.
			lock (SyncObject)
			{
				WaitForTxnToBeAvailableForChange();

				CheckTxnStatus();

				_file = Utils.GetFile(_innovator, _transaction.getProperty("file_id"));

				// The status is read from the request, not from the stored transaction. Only the
				// exact value 'Completed' updates Located, but the transaction is updated for any
				// status, with error_msg defaulting to null.
				var replicationStatus = _request.getProperty("replication_status");
				if (string.CompareOrdinal("Completed", replicationStatus) == 0)
				{
					UpdateFileLocated();
				}

				Utils.UpdateTxn(_cacheVarInfo, _request, replicationStatus, _request.getProperty("error_msg", null),
					_sessionI18NProvider.GetSessionI18nContext(), _secPermissions);
			}
		}

		private void CheckTxnStatus()
		{
			_logger.LogInformation("Checking transaction status");

			var txnId = _request.getID();

			_transaction = _innovator.newItem("ReplicationTxn", "get");
			// Selects the vaults, file and status, plus replication_type from the related rule,
			// which UpdateFileLocated checks for Move.
			_transaction.setAttribute("select", "from_vault, to_vault, file_id, replication_status, replication_rule(replication_type)");
			_transaction.setID(txnId);
			_transaction = _transaction.apply();
			if (_transaction.isError())
			{
				throw new Core.ReplicationException(_transaction.getErrorString());
			}

			var txnStatus = _transaction.getProperty("replication_status");
			// Only a transaction that is still 'Pending' may be finished. Any other stored status,
			// such as 'Completed' from an earlier call, throws and stops DoProcess before anything
			// changes.
			if (string.Equals(txnStatus, "Pending", StringComparison.Ordinal) == false)
			{
				throw new Core.ReplicationException($"Replication transaction with id='{txnId}' has status '{txnStatus}' instead of expected status 'Pending'");
			}
		}

		private void UpdateFileLocated()
		{
			_logger.LogInformation("Updating 'Located' of the file");

			var fromVault = _transaction.getPropertyItem("from_vault");
			var toVault = _transaction.getPropertyItem("to_vault");

			Item fromLocated = null;
			Item toLocated = null;

			// Reads every Located row of the file with its version and vault id, then keeps the
			// rows whose vault matches the transaction's source and target; rows for other vaults
			// are ignored.
			var located = _innovator.newItem("Located", "get");
			located.setAttribute("select", "file_version, related_id(id)");
			located.setProperty("source_id", _file.getID());
			located = located.apply();
			for (var i = 0; i < located.getItemCount(); i++)
			{
				var item = located.getItemByIndex(i);
				var vaultId = item.getRelatedItemID();
				if (string.Equals(vaultId, fromVault.getID(), StringComparison.Ordinal))
				{
					fromLocated = item;
				}
				else if (string.Equals(vaultId, toVault.getID(), StringComparison.Ordinal))
				{
					toLocated = item;
				}
			}

			string addToLocated = null;
			// If the target vault has no row, an add is prepared here and applied later under the
			// administrator identity. If it has a row, that row is locked first, and a non-zero
			// lock result throws.
			if (toLocated == null)
			{
				_logger.LogDebug("Add 'Located' to the target vault");

				addToLocated = $"<Item type='Located' action='add' doGetItem='0'><source_id>{_file.getID()}</source_id><related_id>{toVault.getID()}</related_id></Item>";
			}
			else
			{
				_logger.LogDebug("Update 'Located' to the target vault");

				var lockResult = Utils.LockItem(toLocated, true, _secPermissions);
				if (lockResult != 0)
				{
					throw new Core.ReplicationException($"Failed to lock 'Located' with id='{toLocated.getID()}'");
				}
			}

            // The add, the version change, the unlock and the optional delete all run under the
            // granted Administrators identity, which the using block releases on exit or on an
            // exception.
            using (_secPermissions.GrantIdentity(Core.SysIdentities.Administrators))
            {
                if (addToLocated != null)
                {
                    var adding = _innovator.newItem();
                    adding.loadAML(addToLocated);
                    adding = adding.apply();
                    if (adding.isError())
                    {
                        throw new Core.ReplicationException(adding);
                    }

                    toLocated = adding;
                }

                // The target row takes the source row's file_version; for example, a source
                // version of '3' sets the target to '3'.
                var fromVersion = fromLocated.getProperty("file_version");
                ChangeFileVersionOnLocated(toLocated, fromVersion);

                var unlockResult = Utils.UnlockItem(toLocated, _secPermissions);
                if (unlockResult == false)
                {
                    throw new Core.ReplicationException($"Failed to unlock 'Located' with id='{toLocated.getID()}'");
                }

                var rule = _transaction.getPropertyItem("replication_rule");
                // Only an exact 'Move' rule deletes the source vault's Located row, so the file
                // remains listed only on the target; any other type keeps both rows.
                if (string.Equals(rule.getProperty("replication_type"), "Move", StringComparison.Ordinal))
                {
                    _logger.LogDebug("Remove source 'Located'");
                    var removing = _innovator.newItem("Located", "delete");
                    removing.setID(fromLocated.getID());
                    removing = removing.apply();
                    if (removing.isError())
                    {
                        throw new Core.ReplicationException(removing);
                    }
                }
            }
		}

		private void ChangeFileVersionOnLocated(Item located, string newFileVersion)
		{
			var id = located.getID();

			_logger.LogInformation("Change 'file_version' on 'Located' with ID: {id}", id);

			var inn = _database.InnDatabase;
			var locatedTableName = inn.GetTableName("Located");

			// Writes the column with a direct parameterized UPDATE on the Located table instead of
			// an item apply.
			var sql = $@" UPDATE {locatedTableName} SET [FILE_VERSION] = @fv  WHERE [ID] = @id";
			var parameters = new Core.InnovatorDBCommandParameterCollection
			{
				{ "@fv", Core.InnovatorDataType.string_, newFileVersion },
				{ "@id", Core.InnovatorDataType.item_, id }
			};

			inn.ExecuteSQL(sql, parameters);
		}

		private void WaitForTxnToBeAvailableForChange()
		{
			var inn = _database.InnDatabase;
			// The result is discarded; the query takes an update lock on the transaction row,
			// which SQL Server holds until the surrounding database transaction ends, so another
			// caller for the same id waits here.
			var sql = $"SELECT [ID] FROM {inn.GetTableName("ReplicationTxn")} WITH (UPDLOCK) WHERE [ID]=@id";
			var parameters = new Core.InnovatorDBCommandParameterCollection();
			parameters.Add("@id", Core.InnovatorDataType.item_, _request.getID());
			inn.ExecuteSelectCommand(sql, parameters);
		}
	}
}
