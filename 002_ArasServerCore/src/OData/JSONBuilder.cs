using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aras.Server.Core.OData
{
  /// <summary>
  /// Contains logic of converting Innovator response to OData response
  /// </summary>
  internal class JSONBuilder
  {
    internal JSONBuilder(IODataRules oDataRules, IODataMetadata metadata)
    {
      _oDataRules = oDataRules ?? throw new ArgumentNullException(nameof(oDataRules));
      _metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
    }

    internal IODataResponse Parse(XmlDocument innovatorResponse)
    {
      return Parse(innovatorResponse, false);
    }

    internal IODataResponse Parse(XmlDocument innovatorResponseDocument, bool entityDidNotExistBeforeTheRequest)
    {
      if (innovatorResponseDocument == null)
      {
        throw new ArgumentNullException(nameof(innovatorResponseDocument));
      }

      IODataResponse response;
      var firstSegment = _oDataRules.ResourceSegments.First();
      if (Soap.HasZeroFault(innovatorResponseDocument) && firstSegment.SegmentType == SegmentType.ItemType && firstSegment.HasKey)
      {
        throw new ItemNotFoundException(Soap.GetHumanReadableFaultMessage(innovatorResponseDocument));
      }

      _isIeee754Compatible = false;

      Segment lastSegment = _oDataRules.ResourceSegments.Last();
      string resultXPath = _oDataRules.ResultXPath;
      if (lastSegment.SegmentType == SegmentType.Property)
      {
        var propertyElement = innovatorResponseDocument.SelectSingleNode(resultXPath) as XmlElement;
        if (propertyElement != null)
        {
          XmlElement itemElement = propertyElement["Item"];
          if (itemElement != null)
          {
            response = ProcessItemRequest(itemElement, _metadata.GetPropertiesForItemType(((XmlElement)(propertyElement.ParentNode)).GetAttribute("type"))[propertyElement.Name].DataSourceItemTypeName, entityDidNotExistBeforeTheRequest);
          }
          else
          {
            response = ProcessPropertyRequest(propertyElement);
          }
        }
        else
        {
          response = ProcessPropertyRequest(propertyElement);
        }

        if (_oDataRules.RequestHttpMethod != HttpRequestMethod.Get)
        {
          string[] pathes = resultXPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
          string newXPath = "//" + string.Join("/", pathes.Take(pathes.Length - 1));
          if (innovatorResponseDocument.SelectSingleNode(newXPath) is XmlElement node)
          {
            response.Headers.Add("OData-EntityId", string.Format(
                  CultureInfo.InvariantCulture,
                  "{0}{1}('{2}')",
                  _oDataRules.ServiceRootUrl.ToString(),
                  node.GetAttribute("type"),
                  node.GetAttribute("id")));
          }
        }
      }
      else if (lastSegment.SegmentType == SegmentType.ItemType && !lastSegment.HasKey)
      {
        XmlNodeList itemNodeList = innovatorResponseDocument.SelectNodes(resultXPath);
        if (_oDataRules.RequestHttpMethod == HttpRequestMethod.Post)
        {
          response = ProcessItemRequest((XmlElement)itemNodeList[0], lastSegment.SegmentName, entityDidNotExistBeforeTheRequest);
        }
        else
        {
          response = ProcessCollectionRequest(itemNodeList, lastSegment.SegmentName);
        }
      }
      else if (lastSegment.SegmentType == SegmentType.ItemType && lastSegment.HasKey)
      {
        XmlNode itemNode = innovatorResponseDocument.SelectSingleNode(resultXPath);
        response = ProcessItemRequest((XmlElement)itemNode, lastSegment.SegmentName, entityDidNotExistBeforeTheRequest);
      }
      else if (lastSegment.SegmentType == SegmentType.Method)
      {
        response = ProcessMethodRequest(innovatorResponseDocument);
      }
      else if (lastSegment.SegmentName.Equals("$count", StringComparison.OrdinalIgnoreCase))
      {
        var element = (XmlElement)innovatorResponseDocument.SelectSingleNode(resultXPath);
        int maxCount = 0;
        if (element != null)
        {
          maxCount = int.Parse(element.GetAttribute("itemmax"), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        response = new TextResponse(maxCount.ToString(CultureInfo.InvariantCulture), 200);
      }
      else if (lastSegment.SegmentName.Equals("$value", StringComparison.OrdinalIgnoreCase))
      {
        var element = (XmlElement)innovatorResponseDocument.SelectSingleNode(resultXPath);
        if (element != null)
        {
          if (element.Attributes["is_null"] != null || _oDataRules.Preferences.Return == ReturnPreference.Minimal)
          {
            response = new TextResponse(string.Empty, 204);
          }
          else
          {
            response = new TextResponse(element.InnerText, 200);
          }

          if (_oDataRules.RequestHttpMethod != HttpRequestMethod.Get)
          {
            string[] pathes = resultXPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            string newXPath = "//" + string.Join("/", pathes.Take(pathes.Length - 1));
            if (innovatorResponseDocument.SelectSingleNode(newXPath) is XmlElement node)
            {
              response.Headers.Add("OData-EntityId", string.Format(
                CultureInfo.InvariantCulture,
                "{0}{1}('{2}')",
                _oDataRules.ServiceRootUrl.ToString(),
                node.GetAttribute("type"),
                node.GetAttribute("id")));
            }
          }
        }
        else
        {
          throw new ItemNotFoundException("The request resource is not found.");
        }
      }
      else if (lastSegment.SegmentName.Equals("$ref", StringComparison.OrdinalIgnoreCase))
      {
        response = ProcessReferenceRequest(innovatorResponseDocument);
      }
      else
      {
        throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "System segment with name \"{0}\" not implemented yet", lastSegment.SegmentName));
      }

      return response;
    }

    internal IODataResponse ProcessItemRequest(XmlElement itemElement, string itemtypeName, bool entityDidNotExistBeforeTheRequest)
    {
      if (_oDataRules.RequestHttpMethod == HttpRequestMethod.Delete)
      {
        if (itemElement == null)
        {
          return new TextResponse(string.Empty, 204);
        }
        else
        {
          throw new ArgumentException("An Error has occurred during deleting entity");
        }
      }
      else if (_oDataRules.RequestHttpMethod == HttpRequestMethod.Post || _oDataRules.IsUpsertRequest)
      {
        if (itemElement == null)
        {
          throw new ArgumentException("An Error has occurred during creating entity.");
        }
        else
        {
          IODataResponse response;
          if (_oDataRules.Preferences.Return == ReturnPreference.Representation)
          {
            var respons = new StringBuilder("{");
            InsertContextString(respons, itemtypeName, true);
            respons.Append(ProcessItemNode(itemElement, _oDataRules.QueryOptions, itemtypeName));
            respons.Append('}');
            response = new JSONResponse(
            respons.ToString(),
            _oDataRules.RequestHttpMethod == HttpRequestMethod.Post ||
            _oDataRules.UpsertRequestType == UpsertType.InsertOnly ||
            (_oDataRules.UpsertRequestType == UpsertType.InsertOrUpdate && entityDidNotExistBeforeTheRequest)
                ? 201
                : 200,
            _isIeee754Compatible);
            response.Headers.Add("Preference-Applied", "return=representation");
          }
          else
          {
            response = new TextResponse(string.Empty, 204);
            response.Headers.Add("Preference-Applied", "return=minimal");
            response.Headers.Add("OData-EntityId", string.Format(
                 CultureInfo.InvariantCulture,
                 "{0}{1}('{2}')",
                 _oDataRules.ServiceRootUrl.ToString(),
                 itemElement.GetAttribute("type"),
                 itemElement.GetAttribute("id")));
          }

          response.Headers.Add("Location", string.Format(
               CultureInfo.InvariantCulture,
               "{0}{1}('{2}')",
               _oDataRules.ServiceRootUrl.ToString(),
               itemElement.GetAttribute("type"),
               itemElement.GetAttribute("id")));
          return response;
        }
      }
      else if (_oDataRules.RequestHttpMethod == HttpRequestMethod.Patch && itemElement == null && _oDataRules.ResourceSegments.Last().HasKey && _oDataRules.ResourceSegments.Count > 1)
      {
        return new TextResponse(string.Empty, 204);
      }

      if (itemElement == null)
      {
        throw new ItemNotFoundException("The request resource is not found.");
      }

      if (_oDataRules.RequestHttpMethod == HttpRequestMethod.Patch || _oDataRules.RequestHttpMethod == HttpRequestMethod.Put)
      {
        if (_oDataRules.Preferences.Return == ReturnPreference.Minimal)
        {
          var response = new TextResponse(string.Empty, 204);
          response.Headers.Add("Preference-Applied", "return=minimal");
          response.Headers.Add("OData-EntityId", string.Format(
                CultureInfo.InvariantCulture,
                "{0}{1}('{2}')",
                _oDataRules.ServiceRootUrl.ToString(),
                itemElement.GetAttribute("type"),
                itemElement.GetAttribute("id")));
          return response;
        }
      }

      StringBuilder itemResult = new StringBuilder("{");
      InsertContextString(itemResult, itemtypeName, true);
      itemResult.Append(ProcessItemNode(itemElement, _oDataRules.QueryOptions, itemtypeName));
      itemResult.Append('}');
      return new JSONResponse(itemResult.ToString(), 200, _isIeee754Compatible);
    }

    internal IODataResponse ProcessReferenceRequest(XmlDocument innovatorResponseDocument)
    {
      if (_oDataRules.RequestHttpMethod == HttpRequestMethod.Get)
      {
        var parentSegment = _oDataRules.ResourceSegments.ElementAt(_oDataRules.ResourceSegments.Count - 2);
        var jsonResult = new StringBuilder();
        var refId = new StringBuilder(_oDataRules.ServiceRootUrl.ToString());
        for (int index = 0; index < _oDataRules.ResourceSegments.Count - 1; index++)
        {
          var segment = _oDataRules.ResourceSegments.ElementAt(index);
          if (segment.SegmentType == SegmentType.ItemType)
          {
            if (segment.HasKey)
            {
              refId.AppendFormat(CultureInfo.InvariantCulture, "{0}('{1}')/", segment.SegmentName, segment.KeyValue);
            }
            else
            {
              refId.AppendFormat(CultureInfo.InvariantCulture, "{0}/", segment.SegmentName);
            }
          }
          else
          {
            refId.AppendFormat(CultureInfo.InvariantCulture, "{0}/", segment.SegmentName);
          }
        }

        refId.Length--;
        jsonResult.Append('{');
        if (parentSegment.SegmentType == SegmentType.ItemType && !parentSegment.HasKey)
        {
          if (_oDataRules.MetadataLevel != MetadataLevel.None)
          {
            jsonResult.AppendFormat(CultureInfo.InvariantCulture, "\"@odata.context\":\"{0}$metadata#Collection($ref)\",", _oDataRules.ServiceRootUrl.ToString());
          }

          jsonResult.Append("\"value\":[");
          XmlNodeList items = innovatorResponseDocument.SelectNodes(_oDataRules.ResultXPath);
          for (int i = 0; i < items.Count; i++)
          {
            jsonResult.AppendFormat(CultureInfo.InvariantCulture, "{{\"@odata.id\":\"{0}('{1}')\"}}{2}", refId, (items[i] as XmlElement).GetAttribute("id"), i != items.Count - 1 ? "," : string.Empty);
          }

          jsonResult.Append(']');
        }
        else
        {
          var result = (XmlElement)innovatorResponseDocument.SelectSingleNode(_oDataRules.ResultXPath);
          if (result == null || result.HasAttribute("is_null"))
          {
            return new TextResponse(string.Empty, 204);
          }

          if (_oDataRules.MetadataLevel != MetadataLevel.None)
          {
            jsonResult.AppendFormat(CultureInfo.InvariantCulture, "\"@odata.context\":\"{0}$metadata#$ref\",", _oDataRules.ServiceRootUrl.ToString());
          }

          jsonResult.AppendFormat(CultureInfo.InvariantCulture, "\"@odata.id\":\"{0}\"", refId);
        }

        jsonResult.Append('}');

        return new JSONResponse(jsonResult.ToString(), 200);
      }
      else
      {
        var reference = (XmlElement)innovatorResponseDocument.SelectSingleNode(_oDataRules.ResultXPath);
        IODataResponse response;
        if (_oDataRules.RequestHttpMethod == HttpRequestMethod.Delete)
        {
          if (reference == null || reference.HasAttribute("is_null"))
          {
            response = new TextResponse(string.Empty, 204);
          }
          else
          {
            throw new ArgumentException("An Error has occurred during clearing reference");
          }
        }
        else
        {
          if (reference == null || reference.HasAttribute("is_null"))
          {
            throw new ArgumentException("An Error has occurred during changing reference");
          }
          else
          {
            response = new TextResponse(string.Empty, 204);
          }
        }

        string[] pathes = _oDataRules.ResultXPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string newXPath = "//" + string.Join("/", pathes.Take(pathes.Length - 1));
        if (innovatorResponseDocument.SelectSingleNode(newXPath) is XmlElement node)
        {
          response.Headers.Add("OData-EntityId", string.Format(
                CultureInfo.InvariantCulture,
                "{0}{1}('{2}')",
                _oDataRules.ServiceRootUrl.ToString(),
                node.GetAttribute("type"),
                node.GetAttribute("id")));
        }

        return response;
      }
    }

    internal IODataResponse ProcessCollectionRequest(XmlNodeList itemsList, string itemtypeName)
    {
      var result = new StringBuilder("{");
      InsertContextString(result, itemtypeName, false);
      int maxPageSize = _oDataRules.Preferences.Maxpagesize;
      if (_oDataRules.QueryOptions.SkipToken != null)
      {
        maxPageSize = _oDataRules.QueryOptions.SkipToken.Value.MaxPageSize;
      }

      int actualQuantity = itemsList.Count;
      if (maxPageSize > 0 && itemsList.Count > maxPageSize)
      {
        actualQuantity = maxPageSize;
      }

      if (_oDataRules.QueryOptions.Count)
      {
        string format;
        if (_oDataRules.IEEE754Compatible)
        {
          format = "\"@odata.count\":\"{0}\",";
          _isIeee754Compatible = true;
        }
        else
        {
          format = "\"@odata.count\":{0},";
        }

        result.AppendFormat(CultureInfo.InvariantCulture, format, actualQuantity);
      }

      InsertNextLinkIfNeeded(result, string.Empty, itemtypeName, itemsList.Count, _oDataRules.QueryOptions);
      result.Append("\"value\":[");
      for (int index = 0; index < actualQuantity; index++)
      {
        result.AppendFormat(CultureInfo.InvariantCulture, "{{{0}}}{1}", ProcessItemNode((XmlElement)itemsList[index], _oDataRules.QueryOptions), index != actualQuantity - 1 ? "," : string.Empty);
      }

      result.Append("]}");
      return new JSONResponse(result.ToString(), 200, _isIeee754Compatible);
    }

    internal IODataResponse ProcessPropertyRequest(XmlElement propertyElement)
    {
      if (_oDataRules.RequestHttpMethod == HttpRequestMethod.Delete)
      {
        if (propertyElement == null || propertyElement.HasAttribute("is_null"))
        {
          return new TextResponse(string.Empty, 204);
        }
        else
        {
          return new JSONResponse(FormatErrorMessage("BadRequest", "An Error has occurred during clearing property", true), 400);
        }
      }
      else if (_oDataRules.RequestHttpMethod == HttpRequestMethod.Put && _oDataRules.Preferences.Return == ReturnPreference.Minimal)
      {
        return new TextResponse(string.Empty, 204);
      }
      else if (propertyElement == null || string.Equals(propertyElement.GetAttribute("is_null"), "0", StringComparison.Ordinal))
      {
        throw new ItemNotFoundException("The request resource is not found.");
      }
      else if (string.Equals(propertyElement.GetAttribute("is_null"), "1", StringComparison.Ordinal))
      {
        return new TextResponse(string.Empty, 204);
      }

      string propertyTypeName = ((propertyElement.ParentNode as XmlElement)?.GetAttribute("type"));
      InnovatorPropertyInfo propertyInfo = _metadata.GetPropertiesForItemType(propertyTypeName)[propertyElement.Name];
      string propertyFormat;
      switch (propertyInfo.Type)
      {
        case InnovatorDataType.integer_:
        case InnovatorDataType.float_:
          propertyFormat = "\"value\":{0}";
          break;
        case InnovatorDataType.decimal_:
        case InnovatorDataType.ubigint_:
          if (_oDataRules.IEEE754Compatible)
          {
            propertyFormat = "\"value\":\"{0}\"";
            _isIeee754Compatible = true;
          }
          else
          {
            propertyFormat = "\"value\":{0}";
          }

          break;
        default:
          propertyFormat = "\"value\":\"{0}\"";
          break;
      }

      var result = new StringBuilder("{");
      InsertContextString(result, Uri.UnescapeDataString(_oDataRules.ResourcePathString), propertyElement, false);
      result.AppendFormat(CultureInfo.InvariantCulture, propertyFormat, EscapeJSON(propertyElement.InnerText));
      result.Append('}');
      return new JSONResponse(result.ToString(), 200, _isIeee754Compatible);
    }

    internal string ProcessRelationships(StringBuilder result, XmlElement itemNode, ref ICollection<string> presentsNavigationProperties, IQueryOptions queryOptions)
    {
      XmlElement relationshipsNode = itemNode["Relationships"];
      IQueryOptions defaultOption = QueryOptions.Parse(new NameValueCollection());
      Dictionary<string, List<string>> relationshipsDictionary = new Dictionary<string, List<string>>();
      if (relationshipsNode != null)
      {
        // fill in relationshipsDictionary
        for (int i = 0; i < relationshipsNode.ChildNodes.Count; i++)
        {
          XmlElement itemNodeChild = (XmlElement)relationshipsNode.ChildNodes[i];
          string typeattr = itemNodeChild.GetAttribute("type");
          if (!relationshipsDictionary.Keys.Contains(typeattr))
          {
            relationshipsDictionary[typeattr] = new List<string>();
          }

          IQueryOptions queryOption = queryOptions.Expand.Keys.Contains(typeattr) ? queryOptions.Expand[typeattr] : defaultOption;
          relationshipsDictionary[typeattr].Add(ProcessItemNode(itemNodeChild, queryOption));
        }
      }

      // determine expandedRelationshipsKeys
      IEnumerable<string> expandedRelationshipsKeys;
      if (queryOptions.ExpandAll)
      {
        expandedRelationshipsKeys = _metadata.GetRelationshipsNamesForItemType(itemNode.GetAttribute("type"));
      }
      else
      {
        expandedRelationshipsKeys = queryOptions.Expand.Keys;
      }

      int maxPageSize = _oDataRules.Preferences.Maxpagesize;
      if (_oDataRules.QueryOptions.SkipToken != null)
      {
        maxPageSize = _oDataRules.QueryOptions.SkipToken.Value.MaxPageSize;
      }

      // fill in result
      foreach (string relationshipName in expandedRelationshipsKeys)
      {
        IQueryOptions selectedQueryOptions;
        if (!queryOptions.Expand.TryGetValue(relationshipName, out selectedQueryOptions))
        {
          selectedQueryOptions = defaultOption;
        }

        if (_metadata.GetRelationshipsNamesForItemType(itemNode.GetAttribute("type")).Contains(relationshipName, StringComparer.OrdinalIgnoreCase))
        {
          presentsNavigationProperties.Add(relationshipName);
          int relationshipQuantity = relationshipsDictionary.Keys.Contains(relationshipName) ? relationshipsDictionary[relationshipName].Count : 0;
          int actualQuantity = relationshipQuantity;
          if (maxPageSize > 0 && actualQuantity > maxPageSize)
          {
            actualQuantity = maxPageSize;
          }

          InsertNextLinkIfNeeded(result, relationshipName, string.Format(CultureInfo.InvariantCulture, "{0}('{1}')/{2}", itemNode.GetAttribute("type"), itemNode.GetAttribute("id"), relationshipName), relationshipQuantity, selectedQueryOptions);
          InsertMetadataForNavigationProperty(result, relationshipName, itemNode, selectedQueryOptions);
          if (selectedQueryOptions.Count)
          {
            string format;
            if (_oDataRules.IEEE754Compatible)
            {
              format = "\"{0}@odata.count\":\"{1}\",";
              _isIeee754Compatible = true;
            }
            else
            {
              format = "\"{0}@odata.count\":{1},";
            }

            result.AppendFormat(CultureInfo.InvariantCulture, format, relationshipName, actualQuantity);
          }

          result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":[", _metadata.GetDisplayNameForRelationship(relationshipName, itemNode));
          if (actualQuantity > 0)
          {
            for (int k = 0; k < actualQuantity; k++)
            {
              string item = relationshipsDictionary[relationshipName][k];
              result.AppendFormat(CultureInfo.InvariantCulture, "{{{0}}},", item);
            }

            result.Length--;
          }

          result.Append("],");
        }
      }

      return result.ToString();
    }

    internal string ProcessItemNode(XmlElement itemNode, IQueryOptions queryOptions)
    {
      return ProcessItemNode(itemNode, queryOptions, null);
    }

    internal string ProcessItemNode(XmlElement itemNode, IQueryOptions queryOptions, string itemTypeName)
    {
      StringBuilder result = new StringBuilder();
      ICollection<string> presentsNavigationProperties = new List<string>();
      List<string> processedProperties = new List<string>();
      InsertInnerMetadataForItem(result, itemNode, queryOptions);

      if (string.IsNullOrEmpty(itemTypeName))
      {
        itemTypeName = itemNode.GetAttribute("type");
      }

      if (_metadata.IsPolymorphic(itemTypeName))
      {
        result.AppendFormat(CultureInfo.InvariantCulture, "\"@odata.type\":\"#{0}\",", _metadata.GetItemTypeNameById(itemNode["itemtype"].InnerText));

        var type = itemNode.GetAttribute("type");
        if (!string.IsNullOrEmpty(type))
        {
          itemTypeName = type;
        }
      }

      IDictionary<string, InnovatorPropertyInfo> properties = _metadata.GetPropertiesForItemType(itemTypeName);
      IEnumerable<string> enumeration = GetPropertiesListForEnumeration(itemTypeName, queryOptions);
      if (enumeration.Any())
      {
        if (queryOptions.ExpandAll)
        {
          enumeration = enumeration.Concat(_metadata.GetItemPropertiesNamesForItemType(itemTypeName));
        }
        else
        {
          enumeration = enumeration.Concat(queryOptions.Expand.Keys);
        }

        processedProperties.AddRange(enumeration);
        var nsm = new XmlNamespaceManager(itemNode.OwnerDocument.NameTable);
        nsm.AddNamespace("i18n", "http://www.aras.com/I18N");
        foreach (string propertyName in enumeration)
        {
          if (!_metadata.GetRelationshipsNamesForItemType(itemTypeName).Contains(propertyName))
          {
            XmlElement propertyNode = itemNode[propertyName];
            InnovatorPropertyInfo propertyInfo = GetInnovatorPropertyInfo(properties, propertyName, propertyNode);
            if (propertyInfo.Type == InnovatorDataType.ml_string_)
            {
              foreach (XmlElement prop in itemNode.SelectNodes(string.Format(CultureInfo.InvariantCulture, "./*[local-name()='{0}']", propertyName), nsm))
              {
                ProcessPropertyNode(result, itemNode, propertyInfo, prop, presentsNavigationProperties, queryOptions);
              }
            }
            else if (!propertyName.StartsWith("xp-", StringComparison.OrdinalIgnoreCase) || (propertyNode != null))
            {
              ProcessPropertyNode(result, itemNode, propertyInfo, propertyNode, presentsNavigationProperties, queryOptions);
            }
          }
        }
      }
      else
      {
        processedProperties = new List<string>();
        HashSet<string> presentsProperties = _metadata.GetPropertiesAndXPropertiesNamesForItemType(itemTypeName);
        foreach (XmlElement propertyNode in itemNode.ChildNodes)
        {
          string propertyName = propertyNode.LocalName;
          if (presentsProperties.Contains(propertyName))
          {
            ProcessPropertyNode(result, itemNode, properties[propertyName], propertyNode, presentsNavigationProperties, queryOptions);
            processedProperties.Add(propertyName);
          }
        }

        IEnumerable<string> expandedPropertiesKeys;
        if (queryOptions.ExpandAll)
        {
          expandedPropertiesKeys = _metadata.GetItemPropertiesNamesForItemType(itemTypeName);
        }
        else
        {
          expandedPropertiesKeys = queryOptions.Expand.Keys;
        }

        expandedPropertiesKeys = expandedPropertiesKeys.Except(presentsNavigationProperties);
        foreach (var name in expandedPropertiesKeys)
        {
          if (!_metadata.GetRelationshipsNamesForItemType(itemTypeName).Contains(name))
          {
            XmlElement propertyNode = itemNode[name];
            InnovatorPropertyInfo propertyInfo = GetInnovatorPropertyInfo(properties, name, propertyNode);
            ProcessPropertyNode(result, itemNode, propertyInfo, propertyNode, presentsNavigationProperties, queryOptions);
          }
        }

        processedProperties.AddRange(presentsNavigationProperties);
      }

      ProcessRelationships(result, itemNode, ref presentsNavigationProperties, queryOptions);

      ProcessAdditionalPropertiesOfItem(result, itemNode, properties, queryOptions, processedProperties, presentsNavigationProperties);
      InsertMetadataForAbsentNavigationProperties(result, itemNode, presentsNavigationProperties, queryOptions);
      if (result.Length > 0 && result[result.Length - 1] == ',')
      {
        result.Length--;
      }

      return result.ToString();
    }

    private static InnovatorPropertyInfo GetInnovatorPropertyInfo(IDictionary<string, InnovatorPropertyInfo> propertiesInfo, string propertyName, XmlElement propertyNode)
    {
      InnovatorPropertyInfo propertyInfo;
      if (propertiesInfo.Keys.Contains(propertyName))
      {
        propertyInfo = propertiesInfo[propertyName];
      }
      else
      {
        var type = InnovatorDataType.string_;
        if (propertyNode?["Item"] != null)
        {
          type = InnovatorDataType.item_;
        }

        propertyInfo = new InnovatorPropertyInfo(propertyName, type);
      }

      return propertyInfo;
    }

    internal void ProcessAdditionalPropertiesOfItem(StringBuilder result, XmlElement itemNode, IDictionary<string, InnovatorPropertyInfo> propertiesInfo, IQueryOptions queryOptions, IEnumerable<string> processedProperties, ICollection<string> presentsNavigationProperties)
    {
      foreach (XmlElement propertyNode in itemNode.ChildNodes)
      {
        string propertyName = propertyNode.LocalName;
        if (!propertiesInfo.Keys.Contains(propertyName) && !string.Equals(propertyName, "Relationships", StringComparison.Ordinal) && !processedProperties.Contains(propertyName))
        {
          InnovatorPropertyInfo propertyInfo = GetInnovatorPropertyInfo(propertiesInfo, propertyName, propertyNode);

          ProcessPropertyNode(result, itemNode, propertyInfo, propertyNode, presentsNavigationProperties, queryOptions);
        }
      }
    }

    internal static void ProcessPropertyAttributes(StringBuilder result, InnovatorPropertyInfo propertyInfo, XmlElement propertyNode)
    {
      if ((propertyNode != null) && !propertyInfo.Name.Equals("id", StringComparison.Ordinal))
      {
        //// system attributes
        bool isStringWithLanguage = propertyInfo.Type == InnovatorDataType.ml_string_ && !string.IsNullOrEmpty(propertyNode.Prefix);

        string language = null;
        if (isStringWithLanguage)
        {
          language = propertyNode.GetAttribute("xml:lang");
        }

        foreach (XmlAttribute xmlAttr in propertyNode.Attributes)
        {
          if (!SystemAttributes.Contains(xmlAttr.Name, StringComparer.Ordinal))
          {
            if (isStringWithLanguage)
            {
              result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}@aras.{1}#aras.lang.{2}\":\"{3}\",", propertyInfo.Name, xmlAttr.Name, language, EscapeJSON(xmlAttr.Value));
            }
            else
            {
              result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}@aras.{1}\":\"{2}\",", propertyInfo.Name, xmlAttr.Name, EscapeJSON(xmlAttr.Value));
            }
          }
        }
      }
    }

    internal IEnumerable<string> GetPropertiesListForEnumeration(string itemTypeName, IQueryOptions queryOptions)
    {
      IEnumerable<string> enumeration;
      if (queryOptions.Select.SelectAllProps)
      {
        enumeration = _metadata.GetPropertiesNamesForItemType(itemTypeName);
      }
      else
      {
        enumeration = from x in queryOptions.Select.SelectProperties where !x.IsXProperty select x.Name;
      }

      if (queryOptions.Select.SelectAllXProps)
      {
        enumeration = _metadata.GetXPropertiesNamesForItemType(itemTypeName).Concat(enumeration);
      }
      else
      {
        enumeration = (from x in queryOptions.Select.SelectProperties where x.IsXProperty select x.Name).Concat(enumeration);
      }

      return enumeration;
    }

    internal void ProcessPropertyNode(StringBuilder result, XmlElement itemNode, InnovatorPropertyInfo propertyInfo, XmlElement propertyNode, ICollection<string> presentsNavigationProperties, IQueryOptions queryOptions)
    {
      if (!propertyInfo.IsXProperty)
      {
        ProcessPropertyValue(result, itemNode, propertyInfo, propertyNode, presentsNavigationProperties, queryOptions);
      }
      else
      {
        bool needGetValue = true;
        bool needGetDefinedAs = false;
        bool needGetPermissionId = false;
        ISelectPropertyInfo selectedProp = queryOptions.Select.SelectProperties.FirstOrDefault(x => x.Name.Equals(propertyInfo.Name, StringComparison.OrdinalIgnoreCase));
        if (selectedProp == null && queryOptions.Select.SelectAllXProps)
        {
          selectedProp = queryOptions.Select.SelectProperties.FirstOrDefault(x => x.Name.Equals("xp-*", StringComparison.OrdinalIgnoreCase));
        }

        if (selectedProp != null)
        {
          needGetValue = selectedProp.NeedGetValue;
          needGetDefinedAs = selectedProp.NeedGetDefinedAs;
          needGetPermissionId = selectedProp.NeedGetPermissionId;
        }

        if (needGetValue)
        {
          ProcessPropertyValue(result, itemNode, propertyInfo, propertyNode, presentsNavigationProperties, queryOptions);
        }

        if (needGetDefinedAs)
        {
          string definedAsValue;
          if (propertyNode == null || string.IsNullOrEmpty(propertyNode.GetAttribute("defined_as")))
          {
            definedAsValue = "null";
          }
          else
          {
            definedAsValue = string.Format(CultureInfo.InvariantCulture, "\"{0}\"", EscapeJSON(propertyNode.GetAttribute("defined_as")));
          }

          result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}@aras.defined_as\":{1},", propertyInfo.Name, definedAsValue);
        }

        if (needGetPermissionId)
        {
          string permissionIdValue;
          if (propertyNode == null || string.IsNullOrEmpty(propertyNode.GetAttribute("permission_id")))
          {
            permissionIdValue = "null";
          }
          else
          {
            permissionIdValue = string.Format(CultureInfo.InvariantCulture, "\"{0}\"", EscapeJSON(propertyNode.GetAttribute("permission_id")));
          }

          result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}@aras.permission_id\":{1},", propertyInfo.Name, permissionIdValue);
        }
      }
    }

    internal void ProcessPropertyValue(StringBuilder result, XmlElement itemNode, InnovatorPropertyInfo propertyInfo, XmlElement propertyNode, ICollection<string> presentsNavigationProperties, IQueryOptions queryOptions)
    {
      ProcessPropertyAttributes(result, propertyInfo, propertyNode);
      if (propertyNode != null && propertyNode.GetAttribute("is_null").Equals("0", StringComparison.OrdinalIgnoreCase))
      {
        result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}@aras.restricted\":true,", propertyInfo.Name);
      }
      else
      {
        switch (propertyInfo.Type)
        {
          case InnovatorDataType.item_:
            ProcessItemPropertyValue(result, itemNode, propertyInfo, propertyNode, presentsNavigationProperties, queryOptions);
            break;
          case InnovatorDataType.ml_string_:
            string valMlSting = propertyNode.HasAttribute("is_null") ? "null" : string.Format(CultureInfo.InvariantCulture, "\"{0}\"", EscapeJSON(propertyNode.InnerText));
            if (string.IsNullOrEmpty(propertyNode.Prefix))
            {
              result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":{1},", propertyInfo.Name, valMlSting);
              if (!propertyNode.HasAttribute("is_null"))
              {
                result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}@aras.lang\":\"{1}\",", propertyInfo.Name, propertyNode.GetAttribute("xml:lang"));
              }
            }
            else
            {
              result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}@aras.lang.{1}\":{2},", propertyInfo.Name, propertyNode.GetAttribute("xml:lang"), valMlSting);
            }

            break;
          case InnovatorDataType.integer_:
          case InnovatorDataType.float_:
            if (propertyNode == null || propertyNode.HasAttribute("is_null"))
            {
              result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":null,", propertyInfo.Name);
            }
            else
            {
              result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":{1},", propertyInfo.Name, EscapeJSON(propertyNode.InnerText));
            }

            break;
          case InnovatorDataType.decimal_:
          case InnovatorDataType.ubigint_:
            if (propertyNode == null || propertyNode.HasAttribute("is_null"))
            {
              result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":null,", propertyInfo.Name);
            }
            else
            {
              if (_oDataRules.IEEE754Compatible)
              {
                result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":\"{1}\",", propertyInfo.Name, EscapeJSON(propertyNode.InnerText));
                _isIeee754Compatible = true;
              }
              else
              {
                result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":{1},", propertyInfo.Name, EscapeJSON(propertyNode.InnerText));
              }
            }

            break;
          default:
            if (propertyNode == null || propertyNode.HasAttribute("is_null"))
            {
              result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":null,", propertyInfo.Name);
            }
            else
            {
              string val;
              if (propertyInfo.Name.Equals("id", StringComparison.Ordinal))
              {
                var idNode = propertyNode.SelectSingleNode("Item/id");
                val = idNode == null ? propertyNode.InnerText : idNode.InnerText;
              }
              else
              {
                val = propertyNode.InnerText;
              }

              result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":\"{1}\",", propertyInfo.Name, EscapeJSON(val));
            }

            break;
        }
      }
    }

    internal void ProcessItemPropertyValue(StringBuilder result, XmlElement itemNode, InnovatorPropertyInfo propertyInfo, XmlElement propertyNode, ICollection<string> presentsNavigationProperties, IQueryOptions queryOptions)
    {
      presentsNavigationProperties.Add(propertyInfo.Name);

      InsertMetadataForNavigationProperty(result, propertyInfo.Name, itemNode, queryOptions);

      if (queryOptions.ExpandAll || queryOptions.Expand.Keys.Contains(propertyInfo.Name))
      {
        if (propertyNode == null || propertyNode.HasAttribute("is_null"))
        {
          result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}\":null,", propertyInfo.Name);
        }
        else
        {
          IQueryOptions selectedQueryOptions = queryOptions.Expand.Keys.Contains(propertyInfo.Name)
                                               ? queryOptions.Expand[propertyInfo.Name]
                                               : QueryOptions.Parse(new NameValueCollection());
          XmlElement itemNodeChild = propertyNode["Item"];

          result.AppendFormat(
            CultureInfo.InvariantCulture,
            "\"{0}\":{{{1}}},",
            propertyNode.Name,
            ProcessItemNode(itemNodeChild, selectedQueryOptions, propertyInfo.DataSourceItemTypeName));
        }
      }
      else if (propertyNode != null)
      {
        bool isSelectPropertiesXProps = queryOptions.Select.SelectAllProps || queryOptions.Select.SelectProperties.FirstOrDefault(x => x.Name.Equals(propertyInfo.Name, StringComparison.Ordinal)) != null;
        if (isSelectPropertiesXProps)
        {
          if (propertyNode.HasAttribute("keyed_name"))
          {
            result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}@aras.keyed_name\":\"{1}\",", propertyInfo.Name, EscapeJSON(propertyNode.GetAttribute("keyed_name")));
          }

          string valExpandedItemProp = propertyNode["Item"]?.GetAttribute("id") ?? propertyNode.InnerText;
          if (!string.IsNullOrEmpty(valExpandedItemProp))
          {
            result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}@aras.id\":\"{1}\",", propertyInfo.Name, EscapeJSON(valExpandedItemProp));
          }
        }
      }
    }

    internal void InsertMetadataForAbsentNavigationProperties(StringBuilder result, XmlElement itemElement, IEnumerable<string> presentsNavigationProperties, IQueryOptions queryOptions)
    {
      IEnumerable<string> absentsNavigationProperties = _metadata.GetItemPropertiesAndRelationshipsNamesForItemType(itemElement.GetAttribute("type")).Except(presentsNavigationProperties);
      foreach (var name in absentsNavigationProperties)
      {
        InsertMetadataForNavigationProperty(result, name, itemElement, queryOptions);
      }
    }

    internal void InsertMetadataForNavigationProperty(StringBuilder result, string propertyName, XmlElement itemElement, IQueryOptions queryOptions)
    {
      if (_oDataRules.MetadataLevel == MetadataLevel.Full || (_oDataRules.MetadataLevel == MetadataLevel.Minimal && !queryOptions.ExpandAll && !queryOptions.Expand.Keys.Contains(propertyName) && (queryOptions.Select.SelectAllProps || queryOptions.Select.SelectProperties.FirstOrDefault(x => x.Name.Equals(propertyName, StringComparison.Ordinal)) != null)))
      {
        string propertyResourcePath = string.Format(CultureInfo.InvariantCulture, "{0}('{1}')/{2}", itemElement.GetAttribute("type"), itemElement.GetAttribute("id"), propertyName);
        string associationLink = string.Format(CultureInfo.InvariantCulture, "{0}/$ref", propertyResourcePath);
        result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}@odata.associationLink\":\"{1}\",\"{0}@odata.navigationLink\":\"{2}\",", propertyName, associationLink, propertyResourcePath);
      }
    }

    internal void InsertInnerMetadataForItem(StringBuilder result, XmlElement itemElement, IQueryOptions queryOptions)
    {
      switch (_oDataRules.MetadataLevel)
      {
        case MetadataLevel.Minimal:
          if (!queryOptions.Select.SelectAllProps && queryOptions.Select.SelectProperties.Count > 0)
          {
            if (queryOptions.Select.SelectProperties.FirstOrDefault(x => x.Name.Equals("id", StringComparison.Ordinal)) == null)
            {
              result.AppendFormat(CultureInfo.InvariantCulture, "\"@odata.id\":\"{0}('{1}')\",", itemElement.GetAttribute("type"), itemElement.GetAttribute("id"));
            }
          }

          break;
        case MetadataLevel.Full:
          result.AppendFormat(CultureInfo.InvariantCulture, "\"@odata.type\":\"#{0}\",", itemElement.GetAttribute("type"));
          result.AppendFormat(CultureInfo.InvariantCulture, "\"@odata.id\":\"{0}('{1}')\",", itemElement.GetAttribute("type"), itemElement.GetAttribute("id"));
          result.AppendFormat(CultureInfo.InvariantCulture, "\"@odata.editLink\":\"{0}('{1}')\",", itemElement.GetAttribute("type"), itemElement.GetAttribute("id"));
          break;
        default:
          break;
      }

      if (_oDataRules.MetadataLevel != MetadataLevel.None && string.Equals(itemElement.GetAttribute("type"), "File", StringComparison.Ordinal))
      {
        result.AppendFormat(CultureInfo.InvariantCulture, "\"@odata.mediaReadLink\":\"{0}('{1}')/$value\",", itemElement.GetAttribute("type"), itemElement.GetAttribute("id"));
        string mimeType = BaseXml.GetNodeElement(itemElement, "mimetype");
        if (!string.IsNullOrEmpty(mimeType))
        {
          result.AppendFormat(CultureInfo.InvariantCulture, "\"@odata.mediaContentType\":\"{0}\",", mimeType);
        }
      }
    }

    internal void InsertNextLinkIfNeeded(StringBuilder result, string propName, string resourcePath, int actualQuantity, IQueryOptions queryOptions)
    {
      int maxPageSize = _oDataRules.Preferences.Maxpagesize;
      if (_oDataRules.QueryOptions.SkipToken != null)
      {
        maxPageSize = _oDataRules.QueryOptions.SkipToken.Value.MaxPageSize;
      }

      if (maxPageSize > 0 && actualQuantity > maxPageSize)
      {
        string rawQueryWhithoutSkipToken = string.Join(
          "&",
          from x in queryOptions.RawQueryOptionsCollection.AllKeys where !x.Equals("$skiptoken", StringComparison.Ordinal) select x + "=" + queryOptions.RawQueryOptionsCollection[x]);
        rawQueryWhithoutSkipToken += !string.IsNullOrWhiteSpace(rawQueryWhithoutSkipToken) ? "&" : string.Empty;

        SkipToken skipToken = queryOptions.SkipToken ?? new SkipToken(0, maxPageSize);
        string nextLink = string.Format(
          CultureInfo.InvariantCulture,
          "{0}{1}?{2}$skiptoken={3}",
          new object[] { _oDataRules.ServiceRootUrl.ToString(), resourcePath, rawQueryWhithoutSkipToken, skipToken.GetTokenForNextLink() });

        result.AppendFormat(CultureInfo.InvariantCulture, "\"{0}@odata.nextLink\":\"{1}\",", propName, nextLink);
      }
    }

    internal static IODataResponse ProcessMethodRequest(XmlDocument responseDocument)
    {
      string content = MethodBodyConverter.ToJSON(responseDocument);
      if (IsValidJSONString(content))
      {
        return new JSONResponse(content, 200);
      }
      else
      {
        return new TextResponse(content, 200);
      }
    }

    internal static string GetResourcePathByAmlTree(XmlElement element)
    {
      string path;
      if (element.Name.Equals("Item", StringComparison.Ordinal))
      {
        path = element.GetAttribute("type");
      }
      else
      {
        XmlElement currentElement = element.ParentNode as XmlElement;
        List<string> localPathSplits = new List<string> { element.Name };
        while (currentElement != null)
        {
          if (currentElement.Name.Equals("Result", StringComparison.Ordinal))
          {
            break;
          }
          else if (currentElement.Name.Equals("Item", StringComparison.Ordinal) && (currentElement.ParentNode.Name.Equals("Relationships", StringComparison.Ordinal) || currentElement.ParentNode.Name.Equals("Result", StringComparison.Ordinal)))
          {
            localPathSplits.Add(string.Format(CultureInfo.InvariantCulture, "{0}('{1}')", currentElement.GetAttribute("type"), currentElement.GetAttribute("id")));
          }
          else if (!currentElement.Name.Equals("Item", StringComparison.Ordinal) && !currentElement.Name.Equals("Relationships", StringComparison.Ordinal))
          {
            localPathSplits.Add(currentElement.Name);
          }

          currentElement = currentElement.ParentNode as XmlElement;
        }

        localPathSplits.Reverse();
        path = string.Join("/", localPathSplits);
      }

      return path;
    }

    internal void InsertContextString(StringBuilder result, string resourcePath, XmlElement itemElement, bool isEntity = false)
    {
      if (_oDataRules.MetadataLevel != MetadataLevel.None)
      {
        InsertContextString(result, GetResourcePathByAmlTree(itemElement), isEntity);
      }
    }

    internal void InsertContextString(StringBuilder result, string resourcePath, bool isEntity = false)
    {
      if (_oDataRules.MetadataLevel != MetadataLevel.None)
      {
        if (_oDataRules.QueryOptions.Select.SelectProperties.Count > 0)
        {
          resourcePath = string.Format(CultureInfo.InvariantCulture, "{0}({1})", resourcePath, string.Join(",", _oDataRules.QueryOptions.Select.RawContent));
        }

        resourcePath = Uri.EscapeUriString(resourcePath);
        result.AppendFormat(CultureInfo.InvariantCulture, "\"@odata.context\":\"{0}$metadata#{1}{2}\",", _oDataRules.ServiceRootUrl, resourcePath, isEntity ? "/$entity" : string.Empty);
      }
    }

    internal static string FormatErrorMessage(string errorCode, string errorDescription, bool wrapInCurlyBraces)
    {
      return string.Format(CultureInfo.InvariantCulture, "{2}\"error\":{{\"code\":\"{0}\",\"message\":\"{1}\"}}{3}", errorCode, EscapeJSON(errorDescription), wrapInCurlyBraces ? "{" : string.Empty, wrapInCurlyBraces ? "}" : string.Empty);
    }

    internal static string EscapeJSON(string data)
    {
      if (string.IsNullOrEmpty(data))
      {
        return string.Empty;
      }

      return HttpUtility.JavaScriptStringEncode(data);
    }

    internal static bool IsValidJSONString(string content)
    {
      if (string.IsNullOrEmpty(content))
      {
        return false;
      }

      try
      {
        JObject.Parse(content);
      }
      catch (JsonReaderException)
      {
        return false;
      }

      return true;
    }

    private static readonly IEnumerable<string> SystemAttributes = new List<string> { "is_null", "keyed_name", "type", "lang", "xml:lang", "id", "typeId", "permission_id", "defined_as", "explicit" };
    private readonly IODataRules _oDataRules;
    private readonly IODataMetadata _metadata;
    private bool _isIeee754Compatible;
  }
}
