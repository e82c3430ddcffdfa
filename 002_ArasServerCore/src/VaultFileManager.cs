using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// Finds the vaults that hold a file from its Located relationships. Each Located row names a
    /// vault and the file_version of the copy there; a copy whose file_version is below the
    /// highest one of the file is stale.
    /// </summary>
    internal class VaultFileManager : IVaultFileManager
    {
        private readonly ICacheVaultServer _cacheVaultServer;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly ILogonUserInfo _logonUserInfo;

        public VaultFileManager(ICacheVaultServer cacheVaultServer, IDatabase database, IErrorLookup errorLookup, ILogonUserInfo logonUserInfo)
        {
            _cacheVaultServer = cacheVaultServer;
            _database = database;
            _errorLookup = errorLookup;
            _logonUserInfo = logonUserInfo;
        }

        /// <summary>
        /// The filename property of the file; null when no such file is stored.
        /// </summary>
        public string GetFileName(ItemTypeInfo fileItemTypeInfo, string fileId)
        {
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, fileId }
            };
            var dataSet = _database.InnDatabase.ExecuteSelectCommand(
                "SELECT [FILENAME] FROM " + _database.InnDatabase.GetTableName(fileItemTypeInfo) + " WHERE [ID] = @id", parameters);
            return dataSet.Eof ? null : dataSet.GetValue<string>("filename");
        }

        /// <summary>
        /// The vaults named by the file's Located rows, newest copies first. Each comes from the
        /// vault cache, so one vault is the same instance in every list.
        /// </summary>
        public List<VaultInfo> GetAllFileVaults(string fileId, bool nonStaleOnly)
        {
            string locatedTable = _database.InnDatabase.GetTableName("Located");
            string sql = "SELECT [RELATED_ID] FROM " + locatedTable + " WHERE [SOURCE_ID] = @fileId";
            if (nonStaleOnly)
            {
                sql += " AND [FILE_VERSION] = (SELECT MAX([FILE_VERSION]) FROM " + locatedTable + " WHERE [SOURCE_ID] = @fileId)";
            }
            sql += " ORDER BY [FILE_VERSION] DESC";
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@fileId", InnovatorDataType.item_, fileId }
            };

            var vaults = new List<VaultInfo>();
            var dataSet = _database.InnDatabase.ExecuteSelectCommand(sql, parameters);
            while (!dataSet.Eof)
            {
                vaults.Add(_cacheVaultServer.GetVaultInfo(dataSet.GetValue<string>("related_id")));
                dataSet.MoveNext();
            }
            return vaults;
        }

        /// <summary>
        /// The preferable vault among those holding a current copy of the file (see
        /// GetPreferableVaultForFile); null, with the fault in outDom, when there is none.
        /// </summary>
        public VaultInfo GetNonStaleVault(string fileId, XmlDocument outDom)
        {
            string vaultId = GetPreferableVaultForFile(fileId, outDom);
            return vaultId == null ? null : _cacheVaultServer.GetVaultInfo(vaultId);
        }

        /// <summary>
        /// The id of the vault to read the file from: of the vaults holding a current copy, the
        /// first in the user's ReadPriority order, else the user's default vault, else the newest
        /// one. A file with no current copy in any vault writes a fault to outDom and gives null.
        /// </summary>
        public string GetPreferableVaultForFile(string fileId, XmlDocument outDom)
        {
            List<string> nonStaleVaultIds = GetAllFileVaults(fileId, true).Select(vault => vault.Id).ToList();
            if (nonStaleVaultIds.Count == 0)
            {
                Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, _errorLookup.Lookup("VaultFileManager_FileIsNotLocatedInAnyVault", fileId));
                return null;
            }

            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@userId", InnovatorDataType.item_, _logonUserInfo.ArasUserId }
            };
            var readPriorityVaultIds = new List<string>();
            var dataSet = _database.InnDatabase.ExecuteSelectCommand(
                "SELECT [RELATED_ID] FROM " + _database.InnDatabase.GetTableName("ReadPriority") + " WHERE [SOURCE_ID] = @userId ORDER BY [PRIORITY]", parameters);
            while (!dataSet.Eof)
            {
                readPriorityVaultIds.Add(dataSet.GetValue<string>("related_id"));
                dataSet.MoveNext();
            }
            dataSet = _database.InnDatabase.ExecuteSelectCommand(
                "SELECT [DEFAULT_VAULT] FROM " + _database.InnDatabase.GetTableName("User") + " WHERE [ID] = @userId", parameters);
            string defaultVaultId = dataSet.Eof ? null : dataSet.GetValue<string>("default_vault");

            return ChoosePreferableVault(nonStaleVaultIds, readPriorityVaultIds, defaultVaultId);
        }

        /// <summary>
        /// The first of readPriorityVaultIds, then defaultVaultId, that is one of nonStaleVaultIds
        /// (ids compared ignoring case); else the first of nonStaleVaultIds.
        /// </summary>
        internal static string ChoosePreferableVault(IList<string> nonStaleVaultIds, IEnumerable<string> readPriorityVaultIds, string defaultVaultId)
        {
            foreach (string preferredId in readPriorityVaultIds.Append(defaultVaultId))
            {
                string vaultId = nonStaleVaultIds.FirstOrDefault(id => string.Equals(id, preferredId, StringComparison.OrdinalIgnoreCase));
                if (vaultId != null)
                {
                    return vaultId;
                }
            }
            return nonStaleVaultIds.FirstOrDefault();
        }

        /// <summary>
        /// item is a copy of a file (id the copy, oldId the original) whose Located rows were
        /// copied with it. The copy is made in one vault only, the preferable vault of the
        /// original, so the copy's other Located rows are deleted. Returns that vault; a file with
        /// no current copy in any vault throws.
        /// </summary>
        public VaultInfo FixFileLocated(XmlElement item)
        {
            var outDom = BaseXml.CreateNewXMLDocument();
            string vaultId = GetPreferableVaultForFile(item.GetAttribute("oldId"), outDom);
            if (Soap.HasAnyFault(outDom))
            {
                throw new InnovatorServerException(outDom);
            }

            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@fileId", InnovatorDataType.item_, item.GetAttribute("id") },
                { "@vaultId", InnovatorDataType.item_, vaultId }
            };
            _database.InnDatabase.ExecuteSQL(
                "DELETE FROM " + _database.InnDatabase.GetTableName("Located") + " WHERE [SOURCE_ID] = @fileId AND [RELATED_ID] <> @vaultId", parameters);
            return _cacheVaultServer.GetVaultInfo(vaultId);
        }
    }
}
