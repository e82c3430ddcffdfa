using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// Tracks changes with files in vaults.
    /// </summary>
    internal interface IVaultTransaction
    {
        /// <summary>
        /// Gets a value indicating whether there are files to delete.
        /// </summary>
        bool HasFilesToDelete { get; }

        /// <summary>
        /// Gets a value indicating whether there are cloned files.
        /// </summary>
        bool HasFilesToClone { get; }

        /// <summary>
        /// Marks a file as added to a vault.
        /// </summary>
        /// <param name="fileId">File identifier.</param>
        void AddFileToAdd(string fileId);

        /// <summary>
        /// Marks a file to delete.
        /// </summary>
        /// <param name="fileId">File identifier.</param>
        void AddFileToDelete(string fileId);

        /// <summary>
        /// Marks a file to clone not to Vault.
        /// </summary>
        /// <param name="fileId">File identifier.</param>
        /// <param name="targetVaultInfo">Information about file's target vault.</param>
        /// <param name="oldId">The old file identifier.</param>
        void AddFileToClone(string fileId, VaultInfo targetVaultInfo, string oldId);

        /// <summary>
        /// Restores deleted files.
        /// </summary>
        /// <param name="outDom">Response XMLDocument.</param>
        void RestoreDeletedFiles(ref XmlDocument outDom);

        /// <summary>
        /// Deletes files that were marked to delete.
        /// </summary>
        /// <param name="outDom">Response XMLDocument.</param>
        void DeletePhysicalFiles(ref XmlDocument outDom);

        /// <summary>
        /// Commits changes - deletes files.
        /// </summary>
        void ConfirmDeleteFiles();

        /// <summary>
        /// Confirms adding changes - removes 'apply_operation' attribute.
        /// </summary>
        /// <param name="outDom">Response XMLDocument.</param>
        void ConfirmAddFiles(XmlDocument outDom);

        /// <summary>
        /// Discards changes - deletes cloned files.
        /// </summary>
        /// <param name="outDom">Response XMLDocument.</param>
        void DeleteClonedFiles(XmlDocument outDom);

        /// <summary>
        /// Copies marked to copy files to other files and commits changes.
        /// </summary>
        /// <param name="outDom">Response XMLDocument.</param>
        void ClonePhysicalFiles(XmlDocument outDom);
    }
}
