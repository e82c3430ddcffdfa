/*
 * Produces the xClassificationTree metadata response for the metadata cache, either as full AML
 * items or as a last-modified stamp. In the full branch, each tree from CacheXProperties becomes
 * an Item element, with its xClass items and allowed item types under a Relationships element.
 * Each xClass in turn holds its property relationships, and each of those embeds the whole
 * xPropertyDefinition Item inside related_id. The private XTreeSerializer walks this structure and
 * appends into the document of the node it was given. Both branches wrap their document in a
 * MetadataCachableResponse with the same lifetime.
 */
using System;
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  /// <summary>
  /// Reuses the ItemTypeRequestController pipeline and overrides GetResponse and GetItemsMetadata.
  /// </summary>
  internal class XClassificationTreeRequestController : ItemTypeRequestController
  {
    /// <summary>
    /// Type is assigned in the body, after the base constructor has run, so any value the base gave
    /// it is replaced.
    /// </summary>
    internal XClassificationTreeRequestController(ICallContextInternal callContext, bool ifGet) : base(callContext, ifGet, string.Empty)
    {
      this.Type = "xClassificationTree";
    }

    /// <summary>
    /// Null or empty values become a null property through SetItemPropertyNull, not an empty
    /// string. For example, a tree whose Label is "" gets a null label, while boolean flags always
    /// come out as "1" or "0" and so are never null.
    /// </summary>
    private static void SetItemProperty(XmlElement node, string name, string value)
    {
      if (string.IsNullOrEmpty(value))
      {
        XmlItem.SetItemPropertyNull(node, name, true);
      }
      else
      {
        XmlItem.SetItemProperty(node, name, value);
      }
    }

    protected override IResponse GetResponse()
    {
      // 31104000 seconds is 360 days (360 × 86400); both branches use this lifetime.
      var cacheLifetimeSeconds = 31104000;
      if (this.IfGetItem)
      {
        var itemsXml = BaseXml.CreateNewXMLDocument();
        // The trees are appended to the returned inner node, while the whole document is what the
        // response wraps.
        var itemsResultNode = Soap.MakeBordersImplementation(itemsXml);
        XClassificationTreeRequestController.SerializeClassificationTreesToNode(itemsResultNode, this.CCO.CacheXProperties, this.CCO.CacheItemType);
        return new MetadataCachableResponse(itemsXml, cacheLifetimeSeconds, this.CCO.ContextII, CCO.Logger);
      }

      // Otherwise, only the date document built by GetItemsMetadata is returned.
      var metadataResultContainerNode = this.GetItemsMetadata();
      return new MetadataCachableResponse(metadataResultContainerNode, cacheLifetimeSeconds, this.CCO.ContextII, this.CCO.Logger);
    }

    /// <summary>
    /// Being static, this can fill any result node without a controller. Trees appear in the order
    /// GetXClassificationTrees yields them, and an empty set leaves the node untouched.
    /// </summary>
    internal static void SerializeClassificationTreesToNode(XmlElement resultNode, ICacheXProperties cacheXProperties, ICacheItemType cacheItemType)
    {
      var xTrees = cacheXProperties.GetXClassificationTrees();
      var xTreeSerializer = new XTreeSerializer(resultNode, cacheXProperties, cacheItemType);
      foreach (var xTree in xTrees)
      {
        xTreeSerializer.Serialize(xTree);
      }
    }

    protected override XmlDocument GetItemsMetadata()
    {
      var metadataResultContainerXml = BaseXml.CreateNewXMLDocument();
      var metadataResultContainerNode = Soap.MakeBordersImplementation(metadataResultContainerXml);
      // The custom format gives seconds with two fractional digits and a literal T. The invariant
      // culture keeps the ':' separator and the digits fixed regardless of the server's culture.
      Aras.Net.XmlHelper.SetInnerXml(metadataResultContainerNode, this.CCO.CacheDates.GetLastModifiedXClassificationTreeDate().ToString(format: "yyyy-MM-ddTHH:mm:ss.ff", provider: CultureInfo.InvariantCulture));
      return metadataResultContainerXml;
    }

    /// <summary>
    /// Each element is created from the target node's OwnerDocument so that it can be appended
    /// within that document.
    /// </summary>
    private class XTreeSerializer
    {
      /// <summary>
      /// These are fixed typeId values for three of the four generated item kinds; the
      /// xPropertyDefinition typeId is looked up from CacheItemType instead.
      /// </summary>
      private const string XClassificationTreeTypeId = "BE722B4824314594AA4AFC3CC9A18CCA";
      private const string XClassificationTreeItemTypeTypeId = "7E3F5B16139B4CD0822E54C25E24EF26";
      private const string XClassTypeId = "903F54E4E13D41528A561CD01BAF31F6";
      private const string XClassXPropertyDefinitionTypeId = "D8ABB7FA44534D19A638297CDA0DD323";
      private readonly XmlNode _targetNode;
      private readonly ICacheXProperties _cacheXProperties;
      private readonly ICacheItemType _cacheItemType;

      internal XTreeSerializer(XmlNode targetNode, ICacheXProperties cache, ICacheItemType cacheItemType)
      {
        _targetNode = targetNode;
        _cacheXProperties = cache;
        _cacheItemType = cacheItemType;
      }

      /// <summary>
      /// The tree element is appended to the target only after its Relationships child is complete.
      /// </summary>
      internal void Serialize(XClassificationTreeInfo xTree)
      {
        var treeNode = _targetNode.OwnerDocument.CreateElement("Item");
        treeNode.SetAttribute("type", "xClassificationTree");
        treeNode.SetAttribute("typeId", XTreeSerializer.XClassificationTreeTypeId);
        treeNode.SetAttribute("id", xTree.Id);
        XClassificationTreeRequestController.SetItemProperty(treeNode, "name", xTree.Name);
        XClassificationTreeRequestController.SetItemProperty(treeNode, "label", xTree.Label);
        XClassificationTreeRequestController.SetItemProperty(treeNode, "classification_hierarchy", xTree.ClassificationHierarchy);
        XClassificationTreeRequestController.SetItemProperty(treeNode, "item_number", xTree.ItemNumber);
        XClassificationTreeRequestController.SetItemProperty(treeNode, "select_only_leaf_class", xTree.SelectOnlyLeafClass ? "1" : "0");
        XClassificationTreeRequestController.SetItemProperty(treeNode, "select_only_single_class", xTree.SelectOnlySingleClass ? "1" : "0");

        var xClasses = xTree.GetXClasses(_cacheXProperties);
        // A tree with neither xClasses nor allowed item types gets no Relationships element at
        // all, rather than an empty one.
        if (xClasses.Count > 0 || xTree.AllowedItemTypes.Count > 0)
        {
          var treeRelationshipsNode = _targetNode.OwnerDocument.CreateElement("Relationships");
          // xClass items are written as siblings in GetXClasses order and are not nested inside
          // one another.
          foreach (var xClass in xClasses)
          {
            this.SerializeXClass(treeRelationshipsNode, xClass);
          }

          // Allowed item types come after all xClasses in the same Relationships element.
          foreach (var allowedItemType in xTree.AllowedItemTypes)
          {
            XTreeSerializer.SerializeXTreeItemType(xTree.Id, treeRelationshipsNode, allowedItemType);
          }

          treeNode.AppendChild(treeRelationshipsNode);
        }

        _targetNode.AppendChild(treeNode);
      }

      /// <summary>
      /// source_id is the tree id, and related_id is the allowed item type's ItemTypeId as a plain
      /// value.
      /// </summary>
      private static void SerializeXTreeItemType(string treeId, XmlNode parentNode, XClassificationTreeItemType allowedItemType)
      {
        var allowedItemTypeNode = parentNode.OwnerDocument.CreateElement("Item");
        allowedItemTypeNode.SetAttribute("type", "xClassificationTree_ItemType");
        allowedItemTypeNode.SetAttribute("typeId", XTreeSerializer.XClassificationTreeItemTypeTypeId);
        allowedItemTypeNode.SetAttribute("id", allowedItemType.Id);
        XClassificationTreeRequestController.SetItemProperty(allowedItemTypeNode, "source_id", treeId);
        XClassificationTreeRequestController.SetItemProperty(allowedItemTypeNode, "related_id", allowedItemType.ItemTypeId);
        parentNode.AppendChild(allowedItemTypeNode);
      }

      private void SerializeXClass(XmlNode parentNode, XClassInfo xClass)
      {
        var xClassNode = parentNode.OwnerDocument.CreateElement("Item");
        xClassNode.SetAttribute("type", "xClass");
        xClassNode.SetAttribute("typeId", XTreeSerializer.XClassTypeId);
        xClassNode.SetAttribute("id", xClass.Id);
        XClassificationTreeRequestController.SetItemProperty(xClassNode, "ref_id", xClass.RefId);
        XClassificationTreeRequestController.SetItemProperty(xClassNode, "name", xClass.Name);
        XClassificationTreeRequestController.SetItemProperty(xClassNode, "label", xClass.Label);
        XClassificationTreeRequestController.SetItemProperty(xClassNode, "xproperties_sort_order", xClass.XPropertiesSortOrder);
        XClassificationTreeRequestController.SetItemProperty(xClassNode, "source_id", xClass.SourceId);

        // A class with no ClassProperties gets no Relationships element.
        if (xClass.ClassProperties.Count > 0)
        {
          var xClassRelationshipsNode = _targetNode.OwnerDocument.CreateElement("Relationships");
          // The property definitions carry the typeId of the xPropertyDefinition item type.
          string xPropertyDefinitionTypeId = _cacheItemType.GetItemTypeId(XProperties.XPropertyDefinitionName);
          // The definition typeId is resolved once before this loop and reused for every property
          // of the class.
          foreach (var classProperty in xClass.GetClassProperties(_cacheXProperties))
          {
            XTreeSerializer.SerializeXClassProperty(xClass.Id, xClassRelationshipsNode, classProperty, classProperty.XPropertyDefinitionInfo, xPropertyDefinitionTypeId);
          }

          xClassNode.AppendChild(xClassRelationshipsNode);
        }

        parentNode.AppendChild(xClassNode);
      }

      /// <summary>
      /// The relationship is keyed by RelationshipId and linked to its class through source_id.
      /// Unlike the item-type relationship, its related_id embeds a whole Item rather than an id.
      /// </summary>
      private static void SerializeXClassProperty(string classId, XmlNode parentNode, AllowedXProperty classProperty, PropertyInfo xProperty, string xPropertyDefinitionTypeId)
      {
        var classPropertyNode = parentNode.OwnerDocument.CreateElement("Item");
        classPropertyNode.SetAttribute("type", "xClass_xPropertyDefinition");
        classPropertyNode.SetAttribute("typeId", XTreeSerializer.XClassXPropertyDefinitionTypeId);
        classPropertyNode.SetAttribute("id", classProperty.RelationshipId);
        XClassificationTreeRequestController.SetItemProperty(classPropertyNode, "source_id", classId);
        XClassificationTreeRequestController.SetItemProperty(classPropertyNode, "inactive", classProperty.IsInactive ? "1" : "0");
        XClassificationTreeRequestController.SetItemProperty(classPropertyNode, "label", classProperty.Label);
        XClassificationTreeRequestController.SetItemProperty(classPropertyNode, "default_value", classProperty.DefaultValue);
        XClassificationTreeRequestController.SetItemProperty(classPropertyNode, "readonly", classProperty.Readonly ? "1" : "0");
        XClassificationTreeRequestController.SetItemProperty(classPropertyNode, "is_required", classProperty.IsRequired ? "1" : "0");
        // related_id is created as an element and filled with a nested Item, not set through
        // SetItemProperty.
        var xPropertyParentNode = parentNode.OwnerDocument.CreateElement("related_id");
        XTreeSerializer.SerializeXProperty(xPropertyParentNode, xProperty, xPropertyDefinitionTypeId);
        classPropertyNode.AppendChild(xPropertyParentNode);

        parentNode.AppendChild(classPropertyNode);
      }

      private static void SerializeXProperty(XmlNode parentNode, PropertyInfo xProperty, string xPropertyDefinitionTypeId)
      {
        var xPropertyNode = parentNode.OwnerDocument.CreateElement("Item");
        xPropertyNode.SetAttribute("type", "xPropertyDefinition");
        xPropertyNode.SetAttribute("typeId", xPropertyDefinitionTypeId);
        xPropertyNode.SetAttribute("id", xProperty.Id);
        XClassificationTreeRequestController.SetItemProperty(xPropertyNode, "column_alignment", xProperty.ColumnAlignment);
        XClassificationTreeRequestController.SetItemProperty(xPropertyNode, "column_width", xProperty.ColumnWidth.ToString());
        XClassificationTreeRequestController.SetItemProperty(xPropertyNode, "data_source", xProperty.DataSource);
        // DataTypesConverter turns the DataType value into its string form.
        XClassificationTreeRequestController.SetItemProperty(xPropertyNode, "data_type", DataTypesConverter.InnDataTypesToString(xProperty.DataType));
        XClassificationTreeRequestController.SetItemProperty(xPropertyNode, "default_value", xProperty.DefaultValue);
        XClassificationTreeRequestController.SetItemProperty(xPropertyNode, "is_required", xProperty.IsRequired ? "1" : "0");
        XClassificationTreeRequestController.SetItemProperty(xPropertyNode, "label", xProperty.Label);
        XClassificationTreeRequestController.SetItemProperty(xPropertyNode, "name", xProperty.Name);
        XClassificationTreeRequestController.SetItemProperty(xPropertyNode, "pattern", xProperty.Pattern);
        XClassificationTreeRequestController.SetItemProperty(xPropertyNode, "prec", xProperty.Prec.ToString());
        XClassificationTreeRequestController.SetItemProperty(xPropertyNode, "readonly", xProperty.Readonly ? "1" : "0");
        XClassificationTreeRequestController.SetItemProperty(xPropertyNode, "scale", xProperty.Scale.ToString());
        XClassificationTreeRequestController.SetItemProperty(xPropertyNode, "stored_length", xProperty.StoredLength.ToString());
        XClassificationTreeRequestController.SetItemProperty(xPropertyNode, "private_permission_behavior", xProperty.PrivatePermissionBehavior);
        parentNode.AppendChild(xPropertyNode);
      }
    }
  }
}
