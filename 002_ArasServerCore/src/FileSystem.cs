/*
 * Wraps System.IO behind IFileSystem, so callers save bytes or text and check or create files and
 * folders through the interface instead of static calls.
 */
using System.IO;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class FileSystem : IFileSystem
  {
    public void SaveBinaryData(string fileName, byte[] byteArray)
    {
      // FileMode.Create truncates an existing file, so the bytes replace any earlier contents.
      using (FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
      {
        using (BinaryWriter filewriter = new BinaryWriter(fileStream))
          filewriter.Write(byteArray);
      }
    }

    public void SaveTextData(string fileName, string text2Save, bool append2File)
    {
      // With append2File false an existing file is overwritten; with true text is added at its
      // end.
      using (var streamWriter = new StreamWriter(fileName, append2File))
        streamWriter.Write(text2Save);
    }

    public void CreateFolder(string path)
    {
      if (!Directory.Exists(path))
      {
        Directory.CreateDirectory(path);
      }
    }
    public bool FileExists(string filePath)
    {
      return File.Exists(filePath);
    }
    public bool FolderExists(string folderPath)
    {
      return Directory.Exists(folderPath);
    }
  }
}
