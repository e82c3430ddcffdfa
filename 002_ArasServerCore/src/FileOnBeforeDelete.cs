using System;
using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

/// <summary>
///   Before a File item is deleted, removes the corresponding file container locator
///   records.
/// </summary>
internal class FileOnBeforeDelete : IInternalMethod
{
  private readonly IFileContainerLocator _fileContainerLocator;

  /// <summary>
  ///   Initializes a new instance of the <see cref="FileOnBeforeDelete" /> class.
  /// </summary>
  /// <param name="fileContainerLocator">The <see cref="IFileContainerLocator" /> service.</param>
  public FileOnBeforeDelete(IFileContainerLocator fileContainerLocator)
  {
    _fileContainerLocator = fileContainerLocator;
  }

  /// <inheritdoc />
  public void Main(
    XmlDocument inDom,
    XmlDocument outDom,
    object eventData)
  {
    var copiedResults = (OnBeforeDeleteEventArgs)eventData;

    // Each id is quoted with single quotes doubled because it is inlined in a SQL IN list; for
    // example ids a and b give file_id IN ('a','b').
    var predicate = "file_id IN ('" + string.Join("','", copiedResults.IdList.Select(id => id?.Replace("'", "''"))) + "')";

    _fileContainerLocator.DeleteFileContainerLocator(predicate);
  }
}
