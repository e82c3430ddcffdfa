/*
 * Runs before a Property is added or updated. On update it loads the stored Property, fills in any
 * data_type and data_source the request omits, takes source_id from the stored row, and queues the
 * stored copy for PropertyOnAfterUpdate. It then enforces two rules: a keyed_name property on a
 * plain table ItemType stays indexed, and sort_direction needs order_by. It does this either by
 * throwing or by editing the request item in place.
 */
namespace Aras.Server.Core;

using System.Xml;
using Abstractions.Internal;
using Aras.Server.Core.Files;

internal class PropertyOnBeforeAddAndUpdate : IInternalMethod
{
  private readonly ICacheItemType _cacheItemType;
  private readonly IContextState _requestState;
  private readonly IErrorLookup _errorLookup;
  private readonly IGetItem _getItem;
  private readonly IInnovatorServerConfig _serverConfig;

  public PropertyOnBeforeAddAndUpdate(ICacheItemType cacheItemType, IContextState requestState, IErrorLookup errorLookup, IGetItem getItem, IInnovatorServerConfig serverConfig)
  {
    _cacheItemType = cacheItemType;
    _requestState = requestState;
    _errorLookup = errorLookup;
    _getItem = getItem;
    _serverConfig = serverConfig;
  }

  public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
  {
    var requestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);

    var dataType = XmlItem.GetItemProperty(requestItem, "data_type");
    var dataSource = XmlItem.GetItemProperty(requestItem, "data_source");
    var sourceId = XmlItem.GetItemProperty(requestItem, "source_id");

    // Any event data other than OnBeforeUpdateEventArgs, including null, is treated as an add.
    var isAddingMethod = eventData as OnBeforeUpdateEventArgs == null;

    XmlElement originalItem = null;
    if (!isAddingMethod)
    {
      var getOriginalItemRequestString =
          "<Item type=\"Property\" action=\"get\" id=\"" + System.Security.SecurityElement.Escape(requestItem.GetAttribute("id")) + "\" />";
      var getOriginalItemRequest = BaseXml.CreateNewXMLDocument();
      var getOriginalItemResponse = BaseXml.CreateNewXMLDocument();
      getOriginalItemRequest.LoadXml(getOriginalItemRequestString);
      _getItem.GetItem(getOriginalItemRequest, getOriginalItemResponse);

      if (Soap.HasAnyFault(getOriginalItemResponse))
      {
        throw new InnovatorServerException(getOriginalItemResponse);
      }

      originalItem = Soap.GetNotNullResponseItem(getOriginalItemResponse, _errorLookup);

      if (dataType == null)
      {
        dataType = XmlItem.GetItemProperty(originalItem, "data_type");
      }

      if (dataSource == null)
      {
        dataSource = XmlItem.GetItemProperty(originalItem, "data_source");
      }

      // On update, source_id always comes from the stored row, so any source_id in the request is
      // not used here.
      sourceId = XmlItem.GetItemProperty(originalItem, "source_id");
    }


    // Adding a File-item property to a non-special ItemType returns here and skips both checks
    // below; on update the flow continues.
    if (string.Equals(dataType, "item", StringComparison.Ordinal) &&
      string.Equals(dataSource, CommonFileMethods.SpecialItemTypes["File"], StringComparison.Ordinal) &&
      !CommonFileMethods.SpecialItemTypes.ContainsValue(sourceId))
    {
      if (isAddingMethod)
      {
        return;
      }
    }

    if (!isAddingMethod)
    {
      List<XmlElement> originalItems;
      if (_requestState.Contains("originalItems"))
      {
        originalItems = (List<XmlElement>)_requestState["originalItems"];
      }
      else
      {
        originalItems = new List<XmlElement>();
        _requestState.Add("originalItems", originalItems);
      }

      // Appended to a list so several updates in one request can each queue an original;
      // PropertyOnAfterUpdate removes the last one per call.
      originalItems.Add(originalItem);
    }

    // The operating parameter is passed as a delegate, so it is read only after the name check has
    // matched keyed_name.
    HandleKeyedNameProperty(
      requestItem,
      originalItem,
      _cacheItemType,
      sourceId,
      isAddingMethod,
      () => _serverConfig.GetOperatingParameter("allow_keyed_name_index_disabling", string.Empty).ToString(),
      _errorLookup);
    HandleSortDirectionProperty(requestItem, originalItem, isAddingMethod, _errorLookup);
  }

  internal static void HandleKeyedNameProperty(
    XmlElement item,
    XmlElement originalItem,
    ICacheItemType cacheItemType,
    string sourceId,
    bool isAddAction,
    Func<string> getOperatingParameter,
    IErrorLookup errorLookup)
  {
    var propertyName = BaseXml.GetNodeElement(item, "name");
    // On update the stored name, not the requested one, decides whether the rule applies.
    propertyName = isAddAction ? propertyName : BaseXml.GetNodeElement(originalItem, "name");
    if (!string.Equals("keyed_name", propertyName, StringComparison.OrdinalIgnoreCase))
    {
      return;
    }

    var itemType = cacheItemType.GetItemType(CriteriaType.Id, sourceId);
    var allowKeyedNameIndexDisabling = getOperatingParameter.Invoke();
    // A setting of "true" in any letter case, or "1", turns the index rule off entirely.
    if (string.Equals(allowKeyedNameIndexDisabling, "true", StringComparison.OrdinalIgnoreCase) || allowKeyedNameIndexDisabling == "1")
    {
      return;
    }

    if (itemType.IsRelationship || itemType.ImplementationType != ImplementationType.Table)
    {
      return;
    }

    var isIndexed = BaseXml.GetNodeElement(item, "is_indexed") == "1";
    if (isAddAction)
    {
      // On add, an explicit is_indexed other than "1" is rejected, and an omitted one is forced to
      // "1".
      var isChangingIsIndexedFlag = item.SelectSingleNode("is_indexed") != null && !isIndexed;
      if (isChangingIsIndexedFlag)
      {
        throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, errorLookup.Lookup("CanNotChageIsIndexedFlagForKeyedNameProp"));
      }

      // manipulate item to enforce property to be indexed if 
      // - flag 'allow_keyed_name_index_disabling' is false
      // - item type is not a relationship
      // - item type implementation is default
      // - property name is 'keyed_name'
      XmlItem.SetItemProperty(item, "is_indexed", "1");
      return;
    }

    var isChangingIsIndexedFlagInUpdateScenario = item.SelectSingleNode("is_indexed") != null;
    var originalIsIndexed = BaseXml.GetNodeElement(originalItem, "is_indexed") == "1";
    // Update outcomes: stored "1" with is_indexed omitted from the request passes; stored "1" with
    // the request sending "0" throws; stored "0" throws unless the request sends "1", even when
    // is_indexed is omitted.
    var isIndexedFlagChangeAttempt = (originalIsIndexed && isChangingIsIndexedFlagInUpdateScenario && !isIndexed) || (!isIndexed && !originalIsIndexed);
    if (isIndexedFlagChangeAttempt)
    {
      throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, errorLookup.Lookup("CanNotChageIsIndexedFlagForKeyedNameProp"));
    }
  }

  /// <summary>
  /// Keeps sort_direction tied to order_by; null or empty values count as unset.
  /// </summary>
  internal static void HandleSortDirectionProperty(XmlElement item, XmlElement originalItem, bool isAddAction, IErrorLookup errorLookup)
  {
    if (isAddAction)
    {
      var sortDirectionValue = XmlItem.GetItemProperty(item, "sort_direction");
      var orderByValue = XmlItem.GetItemProperty(item, "order_by");
      if (!string.IsNullOrEmpty(sortDirectionValue) && string.IsNullOrEmpty(orderByValue))
      {
        throw new InnovatorServerException(
            FaultCodes.Aras_GeneralServerFault,
            errorLookup.Lookup("PropertySortDirectionRequiresOrderBy"));
      }
    }
    else
    {
      // On update, a field's new value is used only when the request carries that element;
      // otherwise the stored value stands.
      var existingOrderBy = XmlItem.GetItemProperty(originalItem, "order_by");
      var _ = XmlItem.GetItemProperty(originalItem, "sort_direction");
      var hasNewOrderBy = item.SelectSingleNode("order_by") != null;
      var hasNewSortDir = item.SelectSingleNode("sort_direction") != null;
      var newOrderByValue = hasNewOrderBy ? XmlItem.GetItemProperty(item, "order_by") : null;
      var newSortDirValue = hasNewSortDir ? XmlItem.GetItemProperty(item, "sort_direction") : null;
      var finalOrderBy = hasNewOrderBy ? newOrderByValue : existingOrderBy;

      // Clearing an existing order_by also blanks sort_direction in the request and returns, so a
      // sort_direction sent alongside is dropped rather than rejected.
      if (hasNewOrderBy && string.IsNullOrEmpty(newOrderByValue) && !string.IsNullOrEmpty(existingOrderBy))
      {
        XmlItem.SetItemProperty(item, "sort_direction", string.Empty);
        return;
      }

      // For example, with a stored order_by that is empty and a request that sends only
      // sort_direction, finalOrderBy is empty and this throws.
      if (hasNewSortDir && !string.IsNullOrEmpty(newSortDirValue) && string.IsNullOrEmpty(finalOrderBy))
      {
        throw new InnovatorServerException(
            FaultCodes.Aras_GeneralServerFault,
            errorLookup.Lookup("PropertySortDirectionRequiresOrderBy"));
      }
    }
  }
}
