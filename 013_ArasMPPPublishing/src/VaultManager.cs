/*
 * Adapts the conversion framework's vault manager to IVaultManager. DownloadFiles is implemented
 * explicitly and forwards to the base class, while the base class's public members satisfy
 * UploadFiles and Dispose.
 */
using Aras.ConversionFramework.Utilities;
using Aras.IOM;
using System.Collections.Generic;
using System.IO;

namespace Aras.MPP.Publishing
{
    public class VaultManager : global::Aras.ConversionFramework.Utilities.VaultManager, IVaultManager
    {
        public VaultManager(IServerConnection serverConnection, string tempFolder)
            : base(serverConnection, tempFolder)
        {
        }
    
        IDictionary<string, FileInfo> IVaultManager.DownloadFiles(IList<string> fileIds)
        {
            return base.DownloadFiles(fileIds);
        }
    }
}
