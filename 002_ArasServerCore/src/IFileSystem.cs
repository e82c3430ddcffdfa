/*
 * Declares file system access: saving bytes, saving text with an append2File flag, creating a
 * folder, and checks for whether a file or folder exists.
 */
namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IFileSystem
    {
        void SaveBinaryData(string fileName, byte[] byteArray);
        void SaveTextData(string fileName, string text2Save, bool append2File);
        void CreateFolder(string path);
        bool FileExists(string filePath);
        bool FolderExists(string folderPath);
    }
}
