/*
 * Sorts result items into discussion groups. First, one feed query covers every item's config id,
 * and each item that query returns becomes an individual group holding its own Feed relationships.
 * The remaining items are grouped by item type id and classification. Each new aggregated group
 * takes feed templates from FeedTemplateCache, or queries them on a cache miss and stores the
 * result in the cache. When depth flags are set, the selection depths come from the same SOAP
 * response as the feeds or templates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.SSVC
{
  internal class ItemsGroupHelper
  {
    /// <summary>
    /// Selects Result/Item under a SOAP Body, accepting the envelope and body elements either in
    /// the SOAP 1.1 namespace or with no namespace.
    /// </summary>
    private const string ItemsResultPath = "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item";

    internal static List<AggregationItemsGroup> GetItemsGroups(IGetItem getItem, XmlNodeList items, bool isItemDepthRequired, bool isFileDepthRequired,FeedTemplateCache feedTemplateCache)
    {
      var itemsList = new List<SingleItem>();
      var aggregateItems = new List<AggregationItemsGroup>();
      foreach (XmlNode item in items)
      {
        string typeId = XmlItem.GetItemProperty(item, "itemtype");
        string configId = XmlItem.GetItemProperty(item, "config_id");
        string itemTypeName = item.Attributes["type"].Value;
        itemsList.Add(new SingleItem()
        {
          ConfigId = configId,
          Item = item,
          ItemTypeId = typeId,
          ItemTypeName=itemTypeName
        });
      }

      // All config ids go into one quoted, comma-separated list, e.g. 'A','B', so a single request
      // covers every item.
      var feedsResult = FeedTypeHelper.GetFeedsFromItems(getItem, string.Join(",",itemsList.Select(x=>"'"+ x.ConfigId + "'")),isItemDepthRequired,isFileDepthRequired);

      // Fetching aggregated items
      if (!Soap.HasAnyFault(feedsResult))
      {
        // Add individual discussions
        foreach (XmlNode individDsc in feedsResult.SelectNodes(ItemsResultPath))
        {
          // The path searches only this result item and the items below it.
          XmlNodeList result = individDsc.SelectNodes("descendant-or-self::Item/Relationships/Item[@type='Feed']");

          string configId = XmlItem.GetItemProperty(individDsc, "item_config_id");
          // First throws InvalidOperationException if a returned config id matches no pending
          // item. The matching item is removed below, so it is not grouped again as an aggregated
          // item.
          SingleItem item = itemsList.First(x => x.ConfigId == configId);

          AggregationItemsGroup individualDiscussion = new AggregationItemsGroup()
          {
            groupFeeds = result,
            IsIndividual = true,
          };
          individualDiscussion.itemsList.Add(configId, (XmlNode)item.Item);
          individualDiscussion.ItemTypeId = item.ItemTypeId;
          SetDepthIfRequired(individualDiscussion, individDsc, isItemDepthRequired, isFileDepthRequired);
          aggregateItems.Add(individualDiscussion);
          itemsList.Remove(item);
        }
      }

      foreach (var singleItem in itemsList)
      {
        XmlNode item = (XmlNode)singleItem.Item;
        string classification = XmlItem.GetItemProperty(item, "classification");
        int itemGeneration = Convert.ToInt32(XmlItem.GetItemProperty(item, "generation"),CultureInfo.InvariantCulture);
        // Aggregated groups are keyed by item type id plus classification; items of the same type
        // with different classifications get separate groups.
        var itemGroup = aggregateItems.FirstOrDefault(x => x.ItemTypeId == singleItem.ItemTypeId && x.Classification == classification);
        
        // If aggregationItemsGroup was not found by item then we will create a new group
        // If itemsGroup exists, but it is Individual - we'll create new for Aggregated too
        if (itemGroup == null || itemGroup.IsIndividual)
        {
          var newGroup = new AggregationItemsGroup()
          {
            ItemTypeId = singleItem.ItemTypeId,
          };
          newGroup.itemsList.Add(singleItem.ConfigId, item);
          newGroup.IsIndividual = false;
          newGroup.Classification = classification;

          var hasDiscussion = feedTemplateCache.DoesItemTypeHaveDiscussionTemplate(singleItem.ItemTypeName, singleItem.ItemTypeId);
          XmlNodeList templateResult = null;
          // A null answer means the cache does not know yet, so templates are looked up in the
          // same way as for a known discussion template; when it is false, groupFeeds stays null.
          if (!hasDiscussion.HasValue || hasDiscussion.Value)
          {
            templateResult = feedTemplateCache.GetFeeds(classification,singleItem.ItemTypeId);

            if (templateResult == null)
            {
              var template = FeedTypeHelper.GetFeedTemplatesFromItems(getItem,singleItem.ItemTypeId, classification,isItemDepthRequired,isFileDepthRequired);
              XmlNode resultsNode = template.SelectSingleNode(ItemsResultPath);
              if (resultsNode != null)
              {
                templateResult = resultsNode.SelectNodes("//Item/Relationships/Item[@type='FeedTemplate']");
                feedTemplateCache.AddFeeds(templateResult, classification, singleItem.ItemTypeId);
                SetDepthIfRequired(newGroup, resultsNode, isItemDepthRequired, isFileDepthRequired);
              }
            }
            // Cached templates still belong to the response they came from, which holds the depths.
            else if (templateResult.Count > 0)
            {
              SetDepthIfRequired(newGroup, templateResult[0].OwnerDocument.SelectSingleNode(ItemsResultPath), isItemDepthRequired, isFileDepthRequired);
            }
          }

          newGroup.groupFeeds = templateResult;
          aggregateItems.Add(newGroup);
        }
        else if (!itemGroup.itemsList.ContainsKey(singleItem.ConfigId))
        {
          itemGroup.itemsList.Add(singleItem.ConfigId, item);
        }
        else if (itemGeneration > Convert.ToInt32(XmlItem.GetItemProperty(itemGroup.itemsList[singleItem.ConfigId], "generation"),CultureInfo.InvariantCulture))
        {
          itemGroup.itemsList[singleItem.ConfigId] = item;
        }
      }

      return aggregateItems;
    }

    /// <summary>
    /// Copies item_selection_depth and file_selection_depth from the given result node into the
    /// group, each only when its flag is set.
    /// </summary>
    private static void SetDepthIfRequired(AggregationItemsGroup aggregationItemsGroup, XmlNode discussion, bool isItemDepthRequired, bool isFileDepthRequired)
    {
      if (isItemDepthRequired)
      {
        string depth = XmlItem.GetItemProperty(discussion, "item_selection_depth");
        aggregationItemsGroup.ItemSelDepth = Aras.VisualBasic.CompilerServices.Conversions.ToInteger(depth);
      }
      if (isFileDepthRequired)
      {
        string depth = XmlItem.GetItemProperty(discussion, "file_selection_depth");
        aggregationItemsGroup.FileSelDepth = Aras.VisualBasic.CompilerServices.Conversions.ToInteger(depth);
      }
    }
  }
}
