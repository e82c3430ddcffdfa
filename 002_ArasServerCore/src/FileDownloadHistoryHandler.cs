using System;
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ApplyItem;

namespace Aras.Server.Core;

/// <summary>
///   Records a "FileDownload" history entry for the requested items, using the
///   idlist attribute of the request as the item id.
/// </summary>
internal class FileDownloadHistoryHandler : IInternalMethod
{
  private readonly IActionProcessor _actionProcessor;
  private readonly IErrorLookup _errorLookup;

  /// <summary>
  ///   Initializes a new instance of the <see cref="FileDownloadHistoryHandler" /> class.
  /// </summary>
  /// <param name="actionProcessor">The <see cref="IActionProcessor" /> service.</param>
  /// <param name="errorLookup">The <see cref="IErrorLookup" /> service.</param>
  public FileDownloadHistoryHandler(
    IActionProcessor actionProcessor,
    IErrorLookup errorLookup)
  {
    _actionProcessor = actionProcessor;
    _errorLookup = errorLookup;
  }

  /// <inheritdoc />
  public void Main(
    XmlDocument inDom,
    XmlDocument outDom,
    object eventData)
  {
    var node = Soap.GetNotNullRequestItem(inDom, _errorLookup);

    var request = BaseXml.CreateNewXMLDocument();
    var item = request.CreateElement("Item");

    // Copies every request attribute, renaming idlist to id so the history entry points at the
    // downloaded item.
    foreach (XmlAttribute attribute in node.Attributes)
    {
      if (string.Equals(attribute.Name, "idlist", StringComparison.Ordinal))
      {
        item.SetAttribute("id", attribute.Value);
      }
      else
      {
        item.SetAttribute(attribute.Name, attribute.Value);
      }
    }

    // Written as a property element, not an attribute, so any copied action attribute keeps its
    // own value.
    XmlItem.SetItemProperty(item, "action", "FileDownload");

    request.AppendChild(item);

    _actionProcessor.Process(new AddHistory(request, outDom));
  }
}
