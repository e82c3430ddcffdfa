/*
 * Declares vault file bookkeeping: registering files to add, delete or clone, and flags for
 * deletes and clones. It also has calls to delete, clone, confirm or restore, most of which take a
 * response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IVaultTransaction
    {
        bool HasFilesToDelete { get; }
        bool HasFilesToClone { get; }
        void AddFileToAdd(string fileId);
        void AddFileToDelete(string fileId);
        void AddFileToClone(string fileId, string targetVaultUrl, string oldId);
        /// <summary>
        /// RestoreDeletedFiles and DeletePhysicalFiles take the document by ref, unlike the other
        /// calls that take a document.
        /// </summary>
        void RestoreDeletedFiles(ref XmlDocument outDom);
        void DeletePhysicalFiles(ref XmlDocument outDom);
        void ConfirmDeleteFiles();
        void ConfirmAddFiles(XmlDocument outDom);
        void DeleteClonedFiles(XmlDocument outDom);
        void ClonePhysicalFiles(XmlDocument outDom);
    }
}
