/*
 * Builds the AML query that fetches one ItemType together with what a client needs to present it,
 * and runs ItemType operations against the ItemType, property and relationship type caches and the
 * database. A client request is resolved to an ItemType id, turned into that AML with extension
 * fragments added, and handed to the injected get-item service, which writes the answer into the
 * output document. The other operations create new item and relationship elements from cached type
 * definitions, list non-polymorphic ItemTypes with a parameterized SQL query, and check a
 * classification value against the ItemType's class structure.
 */
using System;
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal static class ItemTypeForClientAmlGenerator
  {
    /// <summary>
    /// Pure string concatenation: the id, the extension AML and the relationship type AML are
    /// inserted verbatim, the extension after the Property request and the relationship type AML as
    /// the last entry inside Relationships, so both must already be well-formed AML fragments. The
    /// history template request keeps only History Template Actions whose History Action is named
    /// FormView or FormPrint.
    /// </summary>
    public static string Generate(string id, string extendedAmlGetItemTypeForClientByXProperties, string relationshipTypeAml)
    {
      return "<Item type='ItemType' action='get' select='name, label, label_plural, is_versionable,use_src_access,manual_versioning,is_dependent,is_relationship,allow_private_permission,large_icon,auto_search,default_page_size,implementation_type,structure_view,maxrecords,class_structure,show_parameters_tab,open_icon,history_template,instance_data'><id>" + id + "</id><history_template><Item type='History Template' action='get' select='id' isCriteria='0'><Relationships><Item type='History Template Action' action='get' select='related_id' isCriteria='0'><related_id><Item type='History Action' action='get' select='name' isCriteria='1'><OR><name>FormView</name><name>FormPrint</name></OR></Item></related_id></Item></Relationships></Item></history_template><Relationships><Item type='Property' action='get' select='name,label,data_type,data_source,class_path,category_by,column_alignment,column_width,default_search,default_value,foreign_property,help_text,help_tooltip,is_hidden,is_hidden2,is_indexed,is_keyed,is_multi_valued,is_required,item_behavior,keyed_name_order,max_range,min_range,order_by,pattern,prec,range_inclusive,readonly,scale,sort_order,stored_length,is_federated,is_discoverable,sort_direction' isCriteria='0'><Relationships><Item type='Grid Event' action='get' select='grid_event,related_id(name,method_type,method_code),source_id(name,source_id)' isCriteria='0'/></Relationships></Item>" + extendedAmlGetItemTypeForClientByXProperties + "<Item type='View' action='get' select='role,form_classification,type,sort_order,display_priority,show_ssvc,related_id(name)' isCriteria='0'/><Item type='Item Action' action='get' select='sort_order,related_id' isCriteria='0'><related_id><Item type='Action' action='get' select='name,label,location,body,target,type,method,on_complete' isCriteria='0'><method><Item type='Method' action='get' select='name,method_type,method_code,comments' isCriteria='0'/></method></Item></related_id></Item><Item type='Item Report' action='get' select='sort_order,related_id' isCriteria='0'><related_id><Item type='Report' action='get' select='name,label,description,location,report_query,target,type,xsl_stylesheet,method' isCriteria='0'><method><Item type='Method' action='get' select='name,method_type,method_code,comments' isCriteria='0'/></method></Item></related_id></Item><Item type='ITPresentationConfiguration' action='get' select='sort_order,related_id,client' isCriteria='0'><related_id><Item type='PresentationConfiguration' action='get' select='color' isCriteria='0' /></related_id></Item><Item type='Client Event' action='get' select='client_event,related_id(name)' isCriteria='0'/><Item type='Morphae' action='get' select='related_id(name,label)' isCriteria='0'/><Item type='DiscussionTemplate' action='get' select='id' isCriteria='0'/><Item type='Can Add' action='get' select='related_id,can_add' related_expand='0' isCriteria='0'/>" + relationshipTypeAml + "</Relationships></Item>";
    }
  }

  /// <summary>
  /// GetAllItemTypesFromDatabase is the only method here that issues SQL through _database; the
  /// others work from the caches and the get-item service.
  /// </summary>
  internal class ItemTypeModule : IItemTypeModule
  {
    private IErrorLookup _errorLookup;
    private ICacheItemType _cacheItemType;
    private ICacheProperties _cacheProperties;
    private ICacheRelationshipType _cacheRelationshipType;
    private IDatabase _database;
    private IGetItem _getItem;
    private IGuidModule _guid;
    private IXProperties _xProperties;

    public ItemTypeModule(
                          IErrorLookup errorLookup,
                          ICacheItemType cacheItemType,
                          ICacheProperties cacheProperties,
                          ICacheRelationshipType cacheRelationshipType,
                          IDatabase database,
                          IGetItem getItem,
                          IGuidModule guid,
                          IXProperties xProperties)
    {
      _errorLookup = errorLookup;
      _cacheItemType = cacheItemType;
      _cacheProperties = cacheProperties;
      _cacheRelationshipType = cacheRelationshipType;
      _database = database;
      _getItem = getItem;
      _guid = guid;
      _xProperties = xProperties;
    }

    /// <summary>
    /// Answers the client's request for an ItemType, named by its name or its id, with the ItemType
    /// and everything the client needs to show it (see ItemTypeForClientAmlGenerator).
    /// </summary>
    public void GetItemTypeForClient(XmlDocument inDom, XmlDocument outDom)
    {
      var requestItemElement = Soap.GetNotNullRequestItem(inDom, _errorLookup);
      var name = XmlItem.GetItemProperty(requestItemElement, "name");
      string id;
      // A non-empty name takes precedence and is resolved to an id through the ItemType cache;
      // otherwise the id attribute is used, then an id property, and an empty id is passed on when
      // neither is present.
      if (!string.IsNullOrEmpty(name))
      {
        id = _cacheItemType.GetItemType(CriteriaType.Name, name).Id;
      }
      else
      {
        id = requestItemElement.GetAttribute("id");
        if (string.IsNullOrEmpty(id))
        {
          id = XmlItem.GetItemProperty(requestItemElement, "id");
        }
      }

      // The generator pastes the id into the AML as it is, so it is escaped here.
      var aml = ItemTypeForClientAmlGenerator.Generate(
                                                       System.Security.SecurityElement.Escape(id),
                                                       _xProperties.ExtendGetItemTypeForClientByXProperties(),
                                                       GetItemInternal.GetRelationshipTypeAml(string.Empty, string.Empty));
      var requestDom = BaseXml.CreateNewXMLDocument(aml);
      _getItem.GetItem(requestDom, outDom);
    }

    public void NewItem(System.Xml.XmlDocument itemDom, System.Xml.XmlDocument responseDom)
    {
      var requestItemElement = Soap.GetNotNullRequestItem(itemDom, _errorLookup);
      var itemType = _cacheItemType.GetItemType(requestItemElement);
      var properties = itemType.GetProperties(_cacheProperties);
      // CreateNewItem is given itemDom, and the item is then read back from itemDom as its
      // response item and imported into the body that MakeBordersImplementation sets up in
      // responseDom.
      XmlItem.CreateNewItem(itemDom, itemType, properties, _guid);
      var responseBodyElement = Soap.MakeBordersImplementation(responseDom);
      var responseItemElement = Soap.GetNotNullResponseItem(itemDom, _errorLookup);
      responseBodyElement.AppendChild(responseDom.ImportNode(responseItemElement, true));
    }

    public XmlElement CreateNewRelationship(
                                                    string itemTypeName,
                                                    XmlElement? sourceItem,
                                                    string? relatedItemId,
                                                    System.Xml.XmlDocument responseDom)
    {
      var relTypeInfo = _cacheRelationshipType.GetRelTypeInfo(
                                                  CriteriaForRelationshipType.Name,
                                                  itemTypeName);
      // Stays empty when the relationship type has no related ItemType, in which case no related
      // item is created below.
      var relatedItemTypeName = string.Empty;
      if (!string.IsNullOrEmpty(relTypeInfo.RelatedItemTypeName))
      {
        relatedItemTypeName = relTypeInfo.RelatedItemTypeName;
      }

      var itemType = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
      var properties = itemType.GetProperties(_cacheProperties);
      var relationship = XmlItem.CreateNewItem(responseDom, itemType, properties, _guid);

      // A supplied related id is set directly; otherwise, when the relationship type has a related
      // ItemType, a new item of that type is created and nested inside an empty related_id
      // property.
      if (!string.IsNullOrEmpty(relatedItemId))
      {
        XmlItem.SetItemProperty(relationship, "related_id", relatedItemId);
      }
      else
      {
        if (!string.IsNullOrEmpty(relatedItemTypeName))
        {
          var relatedItemType = _cacheItemType.GetItemType(CriteriaType.Name, relatedItemTypeName);
          var relatedProperties = relatedItemType.GetProperties(_cacheProperties);
          var relatedItem = XmlItem.CreateNewItem(responseDom, relatedItemType, relatedProperties, _guid);
          XmlItem.SetItemProperty(relationship, "related_id", string.Empty);
          var relatedIdNode = relationship.SelectSingleNode("related_id");
          relatedIdNode.AppendChild(relatedItem);
        }
      }

      // New RelationshipType items also get a new ItemType item with is_relationship set to 1
      // nested under relationship_id, plus source_id from the source item when one is given; the
      // name comparison is ordinal and case-sensitive.
      if (string.Equals(itemTypeName, "RelationshipType", StringComparison.Ordinal))
      {
        var itemItemType = _cacheItemType.GetItemType(CriteriaType.Name, "ItemType");
        var itemItemTypeProperties = itemItemType.GetProperties(_cacheProperties);
        var itemItemTypeItem = XmlItem.CreateNewItem(responseDom, itemItemType, itemItemTypeProperties, _guid);
        XmlItem.SetItemProperty(itemItemTypeItem, "is_relationship", "1");
        var relationshipIdNode = relationship.SelectSingleNode("relationship_id");
        relationshipIdNode.AppendChild(itemItemTypeItem);
        if (sourceItem != null)
        {
          XmlItem.SetItemProperty(relationship, "source_id", sourceItem.GetAttribute("id"));
        }
      }

      // With a source item, the relationship is imported into its Relationships element, created
      // if absent, and the returned element is that imported copy in the source item's document;
      // without one, the element created from responseDom is returned.
      if (sourceItem != null)
      {
        var relationshipsElement = BaseXml.AppendNewElementIfNotExist(sourceItem, "Relationships");
        relationship = (XmlElement)relationshipsElement.AppendChild(relationshipsElement.OwnerDocument.ImportNode(relationship, true));
      }


      return relationship;
    }

    public IInnovatorDataSet GetAllItemTypesFromDatabase()
    {
      // Returns id, instance_data and implementation_type for every ItemType whose
      // implementation_type is not 'polymorphic'; that value is bound as a parameter, and the
      // table name comes from the database layer.
      var sql = "SELECT id, " + "\r\n" + "instance_data, " + "\r\n" + "implementation_type " + "\r\n" + "FROM   " + _database.InnDatabase.GetTableName("ItemType") + "\r\n" + "WHERE  implementation_type <> @implementation_type ";
      var parameters = new InnovatorDBCommandParameterCollection();
      parameters.Add("@implementation_type", InnovatorDataType.string_, "polymorphic");
      var dataSet = _database.InnDatabase.ExecuteSelectCommand(sql, parameters);

      return dataSet;
    }

    public string? ValidateClassification(ItemTypeInfo itemType, XmlElement item)
    {
      // The classification value goes through the legacy class structure conversion before lookup,
      // and this converted value is what the method returns.
      var classificationValue = ClassStructureLegacy.ConvertClassSpecificProperty(item, "classification");

      var classStructureItem = itemType.ClassStructure.Item(classificationValue);
      // Rejects a value with no matching class structure node, or one naming a node that has a
      // parent and is not a leaf, so the root node and leaf nodes pass; the exception carries the
      // ItemType name, the item's id and the failing classification property with its value.
      if ((classStructureItem is null) || (((classStructureItem.ParentStructureItem is null) == false) && (classStructureItem.IsLeaf == false)))
      {
        throw ServerExceptionFactory.Create(
                                            _errorLookup,
                                            typeof(PropertyValue4ClassificationIsInvalidException),
                                            new FailedItemDetails(itemType.Name, CriteriaType.Id, item.GetAttribute("id"), new FailedPropertyDetails[]
                                              {
                                                new FailedPropertyDetails(
                                                                          _cacheProperties.GetPropertyInfo(itemType.Id, "classification"),
                                                                          classificationValue)
                                              }, item),
                                            _getItem);
      }

      return classificationValue;
    }
  }
}
