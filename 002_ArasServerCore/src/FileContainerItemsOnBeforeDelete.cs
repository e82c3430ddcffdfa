/*
 * Runs before items are deleted and passes the ids of all the items being deleted, taken from the
 * event data, to the file manager's DeleteFilesFromItem in one call.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{ 
  internal class FileContainerItemsOnBeforeDelete : IInternalMethod
  {
    private readonly IFileManager _fileManager;

    public FileContainerItemsOnBeforeDelete(IFileManager fileManager)
    {
      _fileManager = fileManager;
    }

    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      var deleteItemsData = (OnBeforeDeleteEventArgs)eventData;
      _fileManager.DeleteFilesFromItem(deleteItemsData.IdList.ToList());
    }
  }
}
