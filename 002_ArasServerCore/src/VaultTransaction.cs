/*
 * Queues the vault file work for one transaction and carries it out per vault as batched SOAP
 * requests. Added files are only confirmed at the end. Deletions run in two steps:
 * DeletePhysicalFiles prepares them and keeps matching RestoreFile and ConfirmDeleteFile requests,
 * and later either ConfirmDeleteFiles or RestoreDeletedFiles sends one of those sets. Clones are
 * sent by ClonePhysicalFiles, which keeps DeleteClone requests so DeleteClonedFiles can undo them.
 * A file added in this transaction cannot also be deleted, or used as a clone source, here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using Aras.Net;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class VaultTransaction : IVaultTransaction
    {
        /// <summary>
        /// These ids feed the ConfirmAddFile batch and block deleting or cloning from the same ids.
        /// </summary>
        private readonly List<string> _files2AddList = new List<string>();
        /// <summary>
        /// Keyed by vault, then file id to file name, so each vault gets one batched request.
        /// </summary>
        private readonly Dictionary<VaultInfo, Dictionary<string, string>> _files2DeleteDict = new Dictionary<VaultInfo, Dictionary<string, string>>();
        /// <summary>
        /// Keyed by target vault, then new file id to { new name, source vault URL, old id, old
        /// name }; ClonePhysicalFiles reads these by index.
        /// </summary>
        private readonly Dictionary<VaultInfo, Dictionary<string, string[]>> _files2CloneDict = new Dictionary<VaultInfo, Dictionary<string, string[]>>();
        /// <summary>
        /// Each vault's RestoreFile envelope is stored before its PrepareDeleteFile is sent. A
        /// vault whose prepare step faulted is therefore still included when files are restored.
        /// </summary>
        private readonly Dictionary<VaultInfo, string> _preDeleteFilesDict = new Dictionary<VaultInfo, string>();
        /// <summary>
        /// A vault is only added after its PrepareDeleteFile returned without a fault, so only
        /// prepared vaults are confirmed.
        /// </summary>
        private readonly Dictionary<VaultInfo, string> _confirmDeleteFilesDict = new Dictionary<VaultInfo, string>();
        /// <summary>
        /// Each vault's DeleteClone envelope is stored before its CloneFile request is sent, so a
        /// vault that faulted is still covered when clones are undone.
        /// </summary>
        private readonly Dictionary<VaultInfo, string> _clonedFilesDict = new Dictionary<VaultInfo, string>();
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheVaultServer _cacheVaultServer;
        private readonly IInnovatorContext _contextII;
        private readonly IServerEnvironment _serverEnvironment;
        private readonly IVaultFileManager _vaultFileManager;
        private readonly IVaultServer _vaultServer;

        public VaultTransaction(ICacheItemType cacheItemType, ICacheVaultServer cacheVaultServer, IInnovatorContext contextII, IServerEnvironment serverEnvironment, IVaultFileManager vaultFileManager, IVaultServer vaultServer)
        {
            _cacheItemType = cacheItemType;
            _cacheVaultServer = cacheVaultServer;
            _contextII = contextII;
            _serverEnvironment = serverEnvironment;
            _vaultFileManager = vaultFileManager;
            _vaultServer = vaultServer;
        }

        public void AddFileToAdd(string fileId)
        {
            _files2AddList.Add(fileId);
        }

        /// <summary>
        /// Throws if the id was queued for adding. Otherwise the file's name is looked up through
        /// the "File" item type, and the id is queued under every vault that GetAllFileVaults
        /// returns. Queuing the same id twice for one vault throws from Dictionary.Add.
        /// </summary>
        public void AddFileToDelete(string fileId)
        {
            if (_files2AddList.Contains(fileId))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "An attempt to delete file (ID = {0}) after add in the same transaction", fileId));
            }
            ItemTypeInfo itemType = _cacheItemType.GetItemType(CriteriaType.Name, "File");
            var fileName = _vaultFileManager.GetFileName(itemType, fileId);
            var vaults = _vaultFileManager.GetAllFileVaults(fileId, false);
            foreach (VaultInfo vault in vaults)
            {
                Dictionary<string, string> fileIdsAndNames;
                if (!_files2DeleteDict.ContainsKey(vault))
                {
                    fileIdsAndNames = new Dictionary<string, string> { { fileId, fileName } };
                    _files2DeleteDict.Add(vault, fileIdsAndNames);
                }
                else
                {
                    fileIdsAndNames = _files2DeleteDict[vault];
                    fileIdsAndNames.Add(fileId, fileName);
                }
            }
            
        }

        /// <summary>
        /// The source vault URL comes from the non-stale vault of oldId, and is null when no vault
        /// is returned. A fault written during that lookup is thrown at once. The lookups run
        /// before the added-file check, so that check can still throw afterwards. For example,
        /// fileId "B" cloned from oldId "A" stores { nameB, url, "A", nameA } under the target
        /// vault.
        /// </summary>
        public void AddFileToClone(string fileId, VaultInfo targetVaultInfo, string oldId)
        {
            ItemTypeInfo itemType = _cacheItemType.GetItemType(CriteriaType.Name, "File");
            string newFileName = _vaultFileManager.GetFileName(itemType, fileId);
            string oldFileName = _vaultFileManager.GetFileName(itemType, oldId);
            var outDom = BaseXml.CreateNewXMLDocument();
            string sourceVaultUrl = _vaultFileManager.GetNonStaleVault(oldId, outDom)?.VaultUrlPattern;
            if (Soap.HasAnyFault(outDom))
            {
                throw new InnovatorServerException(outDom);
            }
            if (_files2AddList.Contains(oldId))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "An attempt to copy file (ID = {0}) after add in the same transaction", oldId));
            }
            Dictionary<string, string[]> newIdAndNewFileName;
            if (!_files2CloneDict.TryGetValue(targetVaultInfo, out newIdAndNewFileName))
            {
                newIdAndNewFileName = new Dictionary<string, string[]>();
                _files2CloneDict.Add(targetVaultInfo, newIdAndNewFileName);
            }
            // The same new id queued twice for one target vault throws from Dictionary.Add.
            newIdAndNewFileName.Add(fileId, new[] { newFileName, sourceVaultUrl, oldId, oldFileName });
        }

        /// <summary>
        /// The output is reset, then the stored RestoreFile request of every vault that reached the
        /// prepare step is sent.
        /// </summary>
        public void RestoreDeletedFiles(ref XmlDocument outDom)
        {
            XmlHelper.LoadXml(outDom, "<empty />");
            _vaultServer.SendSafeRequestsToVaultServer(this._preDeleteFilesDict, "RestoreFile", outDom);
        }

        /// <summary>
        /// For each vault, the three batches list the same file ids in the same order. The builders
        /// are pre-sized at 100 characters per file, so three files start at 300. A fault stops the
        /// loop at once, which leaves later vaults unprepared and the faulting vault without a
        /// confirm request. Running it again after a vault was recorded throws from Dictionary.Add.
        /// </summary>
        public void DeletePhysicalFiles(ref XmlDocument outDom)
        {
            XmlHelper.LoadXml(outDom, "<empty />");
            if (_files2DeleteDict.Count == 0)
            {
                return;
            }
            foreach (KeyValuePair<VaultInfo, Dictionary<string, string>> strxxDctPair in _files2DeleteDict)
            {
                int capasity = strxxDctPair.Value.Count * 100;
                VaultInfo vaultUrl = strxxDctPair.Key;
                StringBuilder preDeleteSbld = new StringBuilder(capasity);
                StringBuilder restoreSbld = new StringBuilder(capasity);
                StringBuilder confirmDeleteSbld = new StringBuilder(capasity);
                foreach (KeyValuePair<string, string> strxxDctPair2 in (strxxDctPair.Value))
                {
                    string fileId = strxxDctPair2.Key;
                    preDeleteSbld.Append("<Item type='File' action='PrepareDeleteFile' id='" + fileId + "' />");
                    restoreSbld.Append("<Item type='File' action='RestoreFile' id='" + fileId + "' />");
                    confirmDeleteSbld.Append("<Item type='File' action='ConfirmDeleteFile' id='" + fileId + "' />");
                }
                if (preDeleteSbld.Length > 0)
                {
                    string preDeleteReq = ("<PrepareDeleteFile>" + preDeleteSbld + "</PrepareDeleteFile>").WrapInEnvelope();
                    string restoreReq = ("<RestoreFile>" + restoreSbld + "</RestoreFile>").WrapInEnvelope();
                    string confirmDeleteReq = ("<ConfirmDeleteFile>" + confirmDeleteSbld + "</ConfirmDeleteFile>").WrapInEnvelope();
                    _preDeleteFilesDict.Add(vaultUrl, restoreReq);
                    _vaultServer.SendRequestToVaultServer(vaultUrl, preDeleteReq, "PrepareDeleteFile", outDom);
                    if (Soap.HasAnyFault(outDom))
                    {
                        return;
                    }
                    _confirmDeleteFilesDict.Add(vaultUrl, confirmDeleteReq);
                }
            }
        }

        public bool HasFilesToDelete
        {
            get { return _files2DeleteDict.Count > 0; }
        }

        public bool HasFilesToClone
        {
            get { return _files2CloneDict.Count > 0; }
        }

        /// <summary>
        /// The replies go into a local document, so no result or fault reaches the caller.
        /// </summary>
        public void ConfirmDeleteFiles()
        {
            if (_confirmDeleteFilesDict.Count > 0)
            {
                XmlDocument outDom = BaseXml.CreateNewXMLDocument();
                XmlHelper.LoadXml(outDom, "<empty />");
                _vaultServer.SendSafeRequestsToVaultServer(_confirmDeleteFilesDict, "ConfirmDeleteFile", outDom);
            }
        }

        /// <summary>
        /// The vault comes from the VAULTID request header, which is also forwarded to the vault
        /// server. With no header, or no queued ids, nothing is sent. The request has no timeout.
        /// </summary>
        public void ConfirmAddFiles(XmlDocument outDom)
        {
            string vaultId = _contextII.GetDecodedHeader("VAULTID");
            if (!string.IsNullOrEmpty(vaultId))
            {
                VaultInfo vaultUrl = _cacheVaultServer.GetVaultInfo(vaultId);
                var body = new StringBuilder();
                foreach (string fileId in _files2AddList)
                {
                    body.Append("<Item type='File' action='ConfirmAddFile' id='" + fileId + "' />");
                }
                if (body.Length > 0)
                {
                    string request = ("<ConfirmAddFile>" + body + "</ConfirmAddFile>").WrapInEnvelope();
                    _vaultServer.SendRequestToVaultServer(vaultUrl, request, "ConfirmAddFile", outDom,
                                                          new Dictionary<string, string> { { "VAULTID", vaultId } }, null, false, System.Threading.Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Nothing is sent unless clones were queued and at least one CloneFile batch was built.
        /// </summary>
        public void DeleteClonedFiles(XmlDocument outDom)
        {
            XmlHelper.LoadXml(outDom, "<empty />");
            if (_files2CloneDict.Count == 0 || _clonedFilesDict.Count == 0)
            {
                return;
            }
            _vaultServer.SendSafeRequestsToVaultServer(_clonedFilesDict, "DeleteClone", outDom);
        }

        /// <summary>
        /// Source and target vault URLs pass through TransformUrl before they go into the request,
        /// and file names are XML-escaped. Processing stops at the first vault whose reply contains
        /// a fault, so later vaults are not cloned.
        /// </summary>
        public void ClonePhysicalFiles(XmlDocument outDom)
        {
            XmlHelper.LoadXml(outDom, "<empty />");
            if (_files2CloneDict.Count == 0)
            {
                return;
            }
            foreach (KeyValuePair<VaultInfo, Dictionary<string, string[]>> vaultUrl2FileIdAndNamesDict in _files2CloneDict)
            {
                var cloneReqBody = new StringBuilder();
                var deleteReqBody = new StringBuilder();

                VaultInfo targetVault = vaultUrl2FileIdAndNamesDict.Key;
                string transformTargetVaultUrl = _serverEnvironment.TransformUrl(targetVault.VaultUrlPattern);
                foreach (KeyValuePair<string, string[]> fileIdAndNames in vaultUrl2FileIdAndNamesDict.Value)
                {
                    string newFileId = fileIdAndNames.Key;
                    var fileNames = fileIdAndNames.Value;

                    string oldFileId = fileNames[2];
                    string sourceVaultUrl = _serverEnvironment.TransformUrl(fileNames[1]);
                    string newFileName = fileNames[0];
                    string oldFileName = fileNames[3];

                    cloneReqBody.Append(string.Format(CultureInfo.InvariantCulture,
                                                      "<Item type='File' action='{0}' oldId='{1}' newId='{2}'>" +
                                                      "<source_vault>{3}</source_vault>" +
                                                      "<target_vault>{4}</target_vault>" +
                                                      "<old_file_name>{5}</old_file_name>" +
                                                      "<new_file_name>{6}</new_file_name>" +
                                                      "</Item>", "CloneFile", oldFileId, newFileId, sourceVaultUrl,
                                                      transformTargetVaultUrl, oldFileName.EscapeXml(), newFileName.EscapeXml()));
                    // The undo entry pairs the same old and new ids as the clone entry, so
                    // DeleteClone can address exactly what was copied.
                    deleteReqBody.Append(string.Format(CultureInfo.InvariantCulture,
                                                      "<Item type='File' action='{0}' oldId='{1}' newId='{2}' />",
                                                      "DeleteClone", oldFileId, newFileId));
                }
                if (cloneReqBody.Length > 0)
                {
                    _clonedFilesDict.Add(targetVault, ("<DeleteClone>" + deleteReqBody + "</DeleteClone>").WrapInEnvelope());
                    _vaultServer.SendRequestToVaultServer(targetVault, ("<CloneFile>" + cloneReqBody + "</CloneFile>").WrapInEnvelope(), "CloneFile", outDom);
                    if (Soap.HasAnyFault(outDom))
                    {
                        return;
                    }
                }
            }           
        }
    }
}
