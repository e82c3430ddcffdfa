namespace Aras.ConversionFramework.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Aras.IOM;

    /// <summary>
    ///     Moves files between the vault and a temporary folder of the converter: downloads File items
    ///     into it and uploads local files as new File items. Dispose removes the folder.
    /// </summary>
    public class VaultManager : IDisposable
    {
        private readonly Innovator _innovator;
        private readonly string _tempFolder;

        public VaultManager(IServerConnection serverConnection, string tempFolder)
        {
            _innovator = new Innovator(serverConnection);
            _tempFolder = tempFolder;
        }

        /// <summary>
        ///     Downloads each File item into a folder of its own under the temporary folder; keys are
        ///     the file ids.
        /// </summary>
        public IDictionary<string, FileInfo> DownloadFiles(IList<string> fileIds)
        {
            var result = new Dictionary<string, FileInfo>();
            foreach (string fileId in fileIds)
            {
                Item file = _innovator.getItemById("File", fileId);
                if (file.isError())
                {
                    throw new InvalidOperationException(file.getErrorString());
                }

                string folder = Directory.CreateDirectory(Path.Combine(_tempFolder, fileId)).FullName;
                result[fileId] = new FileInfo(file.checkout(folder));
            }

            return result;
        }

        /// <summary>
        ///     Adds a File item for each local file; values are the ids of the new File items.
        /// </summary>
        public IDictionary<FileInfo, string> UploadFiles(IList<FileInfo> listOfFileForUpload)
        {
            var result = new Dictionary<FileInfo, string>();
            foreach (FileInfo fileInfo in listOfFileForUpload)
            {
                Item file = _innovator.newItem("File", "add");
                file.setProperty("filename", fileInfo.Name);
                file.attachPhysicalFile(fileInfo.FullName);
                file = file.apply();
                if (file.isError())
                {
                    throw new InvalidOperationException(file.getErrorString());
                }

                result[fileInfo] = file.getID();
            }

            return result;
        }

        public void Dispose()
        {
            if (Directory.Exists(_tempFolder))
            {
                Directory.Delete(_tempFolder, true);
            }
        }
    }
}
