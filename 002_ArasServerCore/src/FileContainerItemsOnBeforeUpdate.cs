/*
 * Checks an Item update before it is applied. It reads the stored item, compares each File-typed
 * property given as a plain id against its stored value, and issues File gets for every id that
 * changed. Any fault from the stored-item get or from the File gets aborts the update with an
 * InnovatorServerException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

/// <summary>
///   Validates the file fields of an Item update by resolving each updated File id
///   and rejecting references that do not point to existing File items.
/// </summary>
internal class FileContainerItemsOnBeforeUpdate : IInternalMethod
{
  private readonly IApplyAml _applyAml;

  private readonly ICacheItemType _cacheItemType;

  private readonly ICacheProperties _cacheProperties;

  private readonly IErrorLookup _errorLookup;

  private readonly IGetItem _getItem;

  /// <summary>
  ///   Initializes a new instance of the <see cref="FileContainerItemsOnBeforeUpdate" /> class.
  /// </summary>
  /// <param name="applyAml">The <see cref="IApplyAml" /> service.</param>
  /// <param name="cacheItemType">The <see cref="ICacheItemType" /> service.</param>
  /// <param name="cacheProperties">The <see cref="ICacheProperties" /> service.</param>
  /// <param name="errorLookup">The <see cref="IErrorLookup" /> service.</param>
  /// <param name="getItem">The <see cref="IGetItem" /> service.</param>
  public FileContainerItemsOnBeforeUpdate(
    IApplyAml applyAml,
    ICacheItemType cacheItemType,
    ICacheProperties cacheProperties,
    IErrorLookup errorLookup,
    IGetItem getItem)
  {
    _applyAml = applyAml;
    _cacheItemType = cacheItemType;
    _cacheProperties = cacheProperties;
    _errorLookup = errorLookup;
    _getItem = getItem;
  }

  /// <inheritdoc />
  public void Main(
    XmlDocument inDom,
    XmlDocument outDom,
    object eventData)
  {
    var node = Soap.GetNotNullRequestItem(inDom, _errorLookup);

    var itemType = _cacheItemType.GetItemType(node);

    var request = BaseXml.CreateNewXMLDocument();
    var result = BaseXml.CreateNewXMLDocument();
    // The shallow import copies only the request item's attributes, such as id or where. The get
    // therefore targets the same stored items without carrying the new property values along.
    request.AppendChild(request.ImportNode(node, false));

    var root = request.DocumentElement;
    // Select is dropped so the get returns every property, including each File property compared
    // below.
    root.RemoveAttribute("select");
    root.SetAttribute("action", "get");
    root.SetAttribute("type", itemType.Name);

    _getItem.GetItem(request, result);

    if (Soap.HasAnyFault(result))
    {
      throw new InnovatorServerException(result);
    }

    var queryResult = result.SelectNodes("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item")
      .Cast<XmlElement>()
      .ToList();

    var propertiesInDom = itemType.GetPropertiesOfTypeFile(_cacheProperties)
      .Select(prop => prop.Name);

    var propertiesToCheck = new List<string>();

    foreach (var propertyName in propertiesInDom)
    {
      // A File property given as a nested Item, other than one marked skip, is left out of the
      // check. Only plain id values reach the comparison.
      var xmlNodeList = node.SelectNodes(propertyName + "/Item[not(@action='skip')]");

      if ((xmlNodeList.Count > 0 ? xmlNodeList[0] : null) is null)
      {
        foreach (var resultItem in queryResult)
        {
          var existingFileId = string.Empty;
          var newFileId = XmlItem.GetItemProperty(node, propertyName);

          if (resultItem is not null)
          {
            existingFileId = XmlItem.GetItemProperty(resultItem, propertyName);
          }

          // A null value means the update does not mention the property, so it falls back to the
          // stored id and can never count as a change.
          if (newFileId is null)
          {
            newFileId = existingFileId;
          }

          // Example: stored id "A" and new id "B" queue the property once, however many stored
          // items are compared. A new id equal to "A", or an empty value that clears the field,
          // adds nothing.
          if (!string.IsNullOrEmpty(newFileId) &&
              !string.Equals(newFileId, existingFileId, StringComparison.Ordinal) &&
              !propertiesToCheck.Contains(propertyName))
          {
            propertiesToCheck.Add(propertyName);
          }
        }
      }
    }

    if (propertiesToCheck.Count > 0)
    {
      CheckFileProperties(node, propertiesToCheck);
    }
  }

  /// <summary>
  /// Builds one AML batch holding a File get per changed property and applies it. The property
  /// value is escaped before it goes into the id attribute.
  /// </summary>
  private void CheckFileProperties(
    XmlNode item,
    IEnumerable<string> propertiesToCheck)
  {
    var request = "<AML>";

    foreach (var propertyName in propertiesToCheck)
    {
      request += string.Format(
        CultureInfo.InvariantCulture,
        "<Item type='File' action='get' id='{0}' />",
        SecurityElement.Escape(XmlItem.GetItemProperty(item, propertyName)));
    }

    request += "</AML>";

    var inDom = BaseXml.CreateNewXMLDocument();
    inDom.LoadXml(request);

    var outDom = BaseXml.CreateNewXMLDocument();
    _applyAml.Apply(inDom, outDom);

    if (Soap.HasAnyFault(outDom))
    {
      throw new InnovatorServerException(outDom);
    }
  }
}
