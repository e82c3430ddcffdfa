/*
 * Keeps three fixed polymorphic lists in step with enterprise-search configuration changes by
 * adding or removing item type ids through PolymorphicQueue. Main reads the request item, loads
 * the cached indexed configurations and dispatches on item type and action, all under the
 * Administrators identity. Discovery path changes (ES_IndexedConfigurationType, ES_IndexedFile)
 * register the path's tracking relationship types and versioned types, while ES_IndexedType
 * changes register the indexed type and give it an indexed_on date property when it lacks one.
 * Updates run as delete of the old registration followed by add of the new one. Removal happens
 * only when the configuration snapshot counts fewer than two entries for that type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.EnterpriseSearch
{
  internal class EnterpriseSearchConfigurationHandler : IInternalMethod
  {
    private readonly ICacheEnterpriseSearch _cacheEnterpriseSearch;
    private readonly ICacheItemType _cacheItemType;
    private readonly ICacheProperties _cacheProperties;
    private readonly IErrorLookup _errorLookup;
    private readonly IServerConnection _serverConnection;
    private readonly ISecurityPermissions _secPermissions;
    private Innovator _innovator;
    /// <summary>
    /// Snapshot taken once at the start of Main; every lookup and count check in this class reads
    /// it, not the database.
    /// </summary>
    private IndexedConfigurationList _existingConfigurations;

    public EnterpriseSearchConfigurationHandler(ICacheEnterpriseSearch cacheEnterpriseSearch, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IErrorLookup errorLookup, IServerConnection serverConnection, ISecurityPermissions secPermissions)
    {
      _cacheEnterpriseSearch = cacheEnterpriseSearch;
      _cacheItemType = cacheItemType;
      _cacheProperties = cacheProperties;
      _errorLookup = errorLookup;
      _serverConnection = serverConnection;
      _secPermissions = secPermissions;
    }

    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      _innovator = new Innovator(_serverConnection);
      _existingConfigurations = _cacheEnterpriseSearch.GetIndexedConfigurations();

      XmlElement itmNd = Soap.GetNotNullRequestItem(inDom, _errorLookup);

      Item thisItem = _innovator.newItem();
      thisItem.node = itmNd;

      string thisType = thisItem.getType();
      string thisId = thisItem.getID();
      string thisAction = thisItem.getAction();

      // The whole dispatch runs with the Administrators identity granted, scoped to this using
      // block; the early returns below still leave the block.
      using (_secPermissions.GrantIdentity(SysIdentities.Administrators))
      {
        switch (thisType)
        {
          case "ES_IndexedConfigurationType":
          case "ES_IndexedFile":
            {
              string indexedConfigurationId = thisItem.getProperty("source_id");
              switch (thisAction)
              {
                case "add":
                  {
                    // First throws InvalidOperationException when no configuration in the snapshot
                    // has the id given in source_id.
                    IndexedConfiguration handledIndexedType = _existingConfigurations.First(ic => ic.Id == indexedConfigurationId);
                    ItemTypeInfo thisIndexedItemType = getIndexedItemType(thisItem);
                    string newDiscoveryPath = thisItem.getProperty("discovery_path");
                    // The new path is rooted at the owning configuration's root type and ends at
                    // the indexed type resolved by getIndexedItemType.
                    ParsedDiscoveryPath newParsedPath = new ParsedDiscoveryPath(handledIndexedType.RootType, thisIndexedItemType, newDiscoveryPath, _cacheItemType, _cacheProperties);
                    this.handleDiscoveryPathAdd(newParsedPath);
                    break;
                  }
                case "edit":
                case "update":
                  {
                    this.handleDiscoveryPathUpdate(thisItem);
                    break;
                  }
                case "delete":
                  {
                    string thisId1 = thisItem.getID();
                    // Expects the relationship being deleted to be present in the snapshot, since
                    // its DiscoveryPath is read straight from the lookup result.
                    ParsedDiscoveryPath existingDiscoveryPath = _existingConfigurations.FindIndexedItemTypeByRelationshipId(thisId1).DiscoveryPath;
                    this.handleDiscoveryPathDelete(existingDiscoveryPath);
                    break;
                  }
                default:
                  // Actions other than add, edit, update and delete leave the lists unchanged.
                  return;
              }

              break;
            }
          case "ES_IndexedType":
            switch (thisAction)
            {
              case "add":
                {
                  this.handleIndexedTypeAdd(thisItem.getProperty("indexed_type"));

                  break;
                }
              case "edit":
              case "update":
                {
                  this.handleIndexedTypeUpdate(thisItem);
                  break;
                }
              case "delete":
                {
                  this.handleIndexedTypeDelete(thisId);
                  break;
                }
              default:
                return;
            }

            break;
          default:
            // Any other item type bound to this handler throws NotSupportedException.
            throw new System.NotSupportedException();
        }
      }
    }

    private void handleDiscoveryPathAdd(ParsedDiscoveryPath newParsedPath)
    {
      foreach (ParsedDiscoveryPathMember item in newParsedPath.Members)
      {
        // Each tracking relationship member is added with its own call, and only if the list does
        // not already hold it.
        if (item.IsTrackingRelationship && !PolymorphicQueue.IsAddedToPoly(_innovator, "7E173771D11946369309D7CE7E8BD92D", item.ItemType.Id))
        {
          PolymorphicQueue.ModifyPolymorphic(_innovator, new[]{item.ItemType.Id}, "7E173771D11946369309D7CE7E8BD92D", "add");
        }
      }

      // Versioned types are gathered first so they go out in one call, and no call is made when
      // none are missing.
      var versionedItemTypeIds = new List<string>();
      foreach (ItemTypeInfo itemType in newParsedPath.GetVersionedItemTypes())
      {
        if (!PolymorphicQueue.IsAddedToPoly(_innovator, "A3CF9A03DAA64546A32EF2156A7ED79C", itemType.Id))
        {
          versionedItemTypeIds.Add(itemType.Id);
        }
      }

      if (versionedItemTypeIds.Count > 0)
      {
        PolymorphicQueue.ModifyPolymorphic(_innovator, versionedItemTypeIds, "A3CF9A03DAA64546A32EF2156A7ED79C", "add");
      }
    }

    private void handleDiscoveryPathUpdate(Item thisItem)
    {
      string thisId = thisItem.getID();
      string newDiscoveryPath = thisItem.getProperty("discovery_path");

      ParsedDiscoveryPath existingParsedPath = _existingConfigurations.FindIndexedItemTypeByRelationshipId(thisId).DiscoveryPath;
      // Paths are compared as raw strings. Delete must run before add: if both paths share
      // tracking type X counted once, delete removes X and add puts it back; in the reverse order
      // add would see X present and skip, then delete would remove it.
      if (existingParsedPath.OriginalPath != newDiscoveryPath)
      {
        ItemTypeInfo thisIndexedItemType = getIndexedItemType(thisItem);
        ParsedDiscoveryPath newParsedPath = new ParsedDiscoveryPath(existingParsedPath.RootType, thisIndexedItemType, newDiscoveryPath, _cacheItemType, _cacheProperties);

        this.handleDiscoveryPathDelete(existingParsedPath);
        this.handleDiscoveryPathAdd(newParsedPath);
      }
    }

    private void handleDiscoveryPathDelete(ParsedDiscoveryPath oldParsedPath)
    {
      foreach (ParsedDiscoveryPathMember item in oldParsedPath.Members)
      {
        // A count below two means at most one snapshot entry references this tracking type, so no
        // other path still needs it.
        if (item.IsTrackingRelationship && _existingConfigurations.CountTrackingRelationshipEntries(item.ItemType.Id) < 2)
        {
          PolymorphicQueue.ModifyPolymorphic(_innovator, new[]{item.ItemType.Id}, "7E173771D11946369309D7CE7E8BD92D", "delete");
        }
      }

      var versionedItemTypeIds = new List<string>();
      foreach (ItemTypeInfo itemType in oldParsedPath.GetVersionedItemTypes())
      {
        // Same rule as for tracking types: a versioned type is dropped only when the snapshot
        // counts fewer than two entries for it.
        if (_existingConfigurations.CountVersionableTypeEntries(itemType) < 2)
        {
          versionedItemTypeIds.Add(itemType.Id);
        }
      }

      if (versionedItemTypeIds.Count > 0)
      {
        PolymorphicQueue.ModifyPolymorphic(_innovator, versionedItemTypeIds, "A3CF9A03DAA64546A32EF2156A7ED79C", "delete");
      }
    }

    private void handleIndexedTypeAdd(string indexedTypeId)
    {
      // The indexed_on property is added only on first registration of the type, inside the same
      // check.
      if (!PolymorphicQueue.IsAddedToPoly(_innovator, "6CA4549A27714F83A0CD98F5C81CEC61", indexedTypeId))
      {
        PolymorphicQueue.ModifyPolymorphic(_innovator, new[]{indexedTypeId}, "6CA4549A27714F83A0CD98F5C81CEC61", "add");
        AddIndexedOnProperty(indexedTypeId);
      }
    }

    private void handleIndexedTypeUpdate(Item thisItem)
    {
      string thisId = thisItem.getID();
      string newIndexedTypeId = thisItem.getProperty("indexed_type");
      // An update without an indexed_type value leaves registrations untouched.
      if (!string.IsNullOrEmpty(newIndexedTypeId))
      {
        ItemTypeConfiguration handledIndexedType = _existingConfigurations.FindIndexedItemTypeById(thisId);
        // The old type is unregistered by row id before the new one is registered, mirroring the
        // discovery path update order.
        if (handledIndexedType.IndexedType.Id != newIndexedTypeId)
        {
          this.handleIndexedTypeDelete(thisId);
          this.handleIndexedTypeAdd(newIndexedTypeId);
        }
      }
    }

    private void handleIndexedTypeDelete(string thisId)
    {
      // Reads the stored indexed_type for this ES_IndexedType id, so the removal targets the type
      // the row currently points to.
      Item get = _innovator.newItem("ES_IndexedType", "get");
      get.setID(thisId);
      get.setAttribute("select", "indexed_type");
      get = get.apply();
      string indexedTypeId = get.getProperty("indexed_type");
      if (_existingConfigurations.CountIndexingTypeEntries(indexedTypeId) < 2)
      {
        PolymorphicQueue.ModifyPolymorphic(_innovator, new[]{indexedTypeId}, "6CA4549A27714F83A0CD98F5C81CEC61", "delete");
      }
    }

    private void AddIndexedOnProperty(string itemTypeId)
    {
      // Looks in the cached ItemType definition for a property named indexed_on.
      bool itemTypeHasIndexedOn = _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId).GetProperty(_cacheProperties, "indexed_on") != null;
      if (!itemTypeHasIndexedOn)
      {
        // Adds indexed_on as an optional date property by editing the ItemType with a nested
        // Property add.
        Item thisItemType = _innovator.newItem("ItemType", "edit");
        thisItemType.setID(itemTypeId);

        Item newProp = _innovator.newItem("Property", "add");
        newProp.setProperty("name", "indexed_on");
        newProp.setProperty("label", "Indexed On");
        newProp.setProperty("data_type", "date");
        newProp.setProperty("is_required", "0");
        thisItemType.addRelationship(newProp);

        thisItemType.apply();
      }
    }

    private ItemTypeInfo getIndexedItemType(Item thisItem)
    {
      ItemTypeInfo thisIndexedItemType;
      // ES_IndexedConfigurationType resolves through its related ES_IndexedType; every other
      // caller (ES_IndexedFile) gets the File item type.
      if (thisItem.getType() == "ES_IndexedConfigurationType")
      {
        string idx_type_id;
        string related_id = thisItem.getProperty("related_id");
        // Without related_id the type comes from the snapshot by relationship id; the
        // null-conditionals yield null when no entry is found.
        if (string.IsNullOrEmpty(related_id))
        {
          string indexedItemTypeId = thisItem.getID();
          idx_type_id = _existingConfigurations.FindIndexedItemTypeByRelationshipId(indexedItemTypeId)?.IndexedType?.Id;
        }
        else
        {
          Item related = _innovator.newItem("ES_IndexedType", "get");
          related.setAttribute("select", "indexed_type");
          related.setID(related_id);
          related = related.apply();
          // When the server get fails or returns nothing, the related item nested in the request's
          // related_id property is used instead.
          if (related.isError() || related.getItemCount() == 0)
          {
            related = thisItem.getPropertyItem("related_id");
          }
          idx_type_id = related?.getProperty("indexed_type");
        }
        thisIndexedItemType = _cacheItemType.GetItemType(CriteriaType.Id, idx_type_id);
      }
      else
      {
        thisIndexedItemType = _cacheItemType.GetItemType(CriteriaType.Name, "File");
      }
      return thisIndexedItemType;
    }
  }
}
