using System.Linq;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

/// <summary>
///   Before an Item is deleted, removes the deleted ids from the file container items.
/// </summary>
internal class RemoveItemTypeFromFileContainerItems : IInternalMethod
{
  private readonly IFileContainerItems _fileContainerItems;

  /// <summary>
  ///   Initializes a new instance of the <see cref="RemoveItemTypeFromFileContainerItems" /> class.
  /// </summary>
  /// <param name="fileContainerItems">The <see cref="IFileContainerItems" /> service.</param>
  public RemoveItemTypeFromFileContainerItems(IFileContainerItems fileContainerItems)
  {
    _fileContainerItems = fileContainerItems;
  }

  /// <inheritdoc />
  public void Main(
    XmlDocument inDom,
    XmlDocument outDom,
    object eventData)
  {
    // eventData must be OnBeforeDeleteEventArgs; the id list is turned into an array before being
    // passed on.
    var ids = ((OnBeforeDeleteEventArgs)eventData).IdList.ToArray();
    _fileContainerItems.RemoveItemTypeFromFileContainerItems(ids);
  }
}
