using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

/// <summary>
///   After an Item is copied, links each copied File item to the system File container by
///   creating a file container locator for its new id.
/// </summary>
internal class FileOnAfterCopy : IInternalMethod
{
  private readonly IFileContainerLocator _fileContainerLocator;

  /// <summary>
  ///   Initializes a new instance of the <see cref="FileOnAfterCopy" /> class.
  /// </summary>
  /// <param name="fileContainerLocator">The <see cref="IFileContainerLocator" /> service.</param>
  public FileOnAfterCopy(IFileContainerLocator fileContainerLocator)
  {
    _fileContainerLocator = fileContainerLocator;
  }

  /// <inheritdoc />
  public void Main(
    XmlDocument inDom,
    XmlDocument outDom,
    object eventData)
  {
    // eventData must be OnAfterCopyEventArgs; any other type throws InvalidCastException.
    var copyResults = ((OnAfterCopyEventArgs)eventData).CopyResults;

    foreach (var copiedItemInfo in copyResults)
    {
      // Only copied File items get a locator; other copied item types are skipped.
      if (copiedItemInfo.Value.ItemTypeName == "File")
      {
        var copiedId = copiedItemInfo.Key;
        // The locator uses the copy's new id, not the source id, which keeps its own link.
        _fileContainerLocator.CreateFileContainerLocatorToSystemFileContainer("264BF59008574F2FA38AF306AF7889CE", copyResults[copiedId].NewId);
      }
    }
  }
}
