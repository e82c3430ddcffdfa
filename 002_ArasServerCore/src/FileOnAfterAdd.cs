using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

/// <summary>
///   After a File item is added, links it to the system File container by creating a
///   file container locator.
/// </summary>
internal class FileOnAfterAdd : IInternalMethod
{
  private readonly IErrorLookup _errorLookup;
  private readonly IFileContainerLocator _fileContainerLocator;

  /// <summary>
  ///   Initializes a new instance of the <see cref="FileOnAfterAdd" /> class.
  /// </summary>
  /// <param name="errorLookup">The <see cref="IErrorLookup" /> service.</param>
  /// <param name="fileContainerLocator">The <see cref="IFileContainerLocator" /> service.</param>
  public FileOnAfterAdd(
    IErrorLookup errorLookup,
    IFileContainerLocator fileContainerLocator)
  {
    _errorLookup = errorLookup;
    _fileContainerLocator = fileContainerLocator;
  }

  /// <inheritdoc />
  public void Main(
    XmlDocument inDom,
    XmlDocument outDom,
    object eventData)
  {
    var requestNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
    // Throws through the error lookup when the new File has no id, since a locator cannot be
    // created without one.
    var newId = XmlItem.GetNotEmptyId(requestNode, _errorLookup);

    // The same container id is used by FileOnAfterCopy, so added and copied Files are linked to
    // the same container.
    _fileContainerLocator.CreateFileContainerLocatorToSystemFileContainer("264BF59008574F2FA38AF306AF7889CE", newId);
  }
}
