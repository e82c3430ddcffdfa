/*
 * Vault access used by the converter. DownloadFiles maps each requested file id to a local
 * FileInfo, UploadFiles maps each uploaded file to a returned string, and Dispose releases the
 * manager.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Aras.MPP.Publishing
{
    public interface IVaultManager
    {
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        IDictionary<string, FileInfo> DownloadFiles(IList<string> fileIds);

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        IDictionary<FileInfo, string> UploadFiles(IList<FileInfo> listOfFileForUpload);

        void Dispose();
    }
}
