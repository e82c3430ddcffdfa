/*
 * Checks that a change to an extended classification relationship happens inside a classification
 * tree context that was prepared earlier in the same request. Main resolves the relationship type
 * from the request item's type name, or from its typeId when type is empty, and does nothing when
 * the cache returns no relationship type. CheckIsItXTreeContext then reads the per-request
 * XTreeBeforeUpdateInfo map, whose keys are tree ids. It throws an ArgumentException with a
 * localized message unless some key matches the tree that the item belongs to.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class XTreeContextDetection : IInternalMethod
  {
    private readonly ICacheRelationshipType _cacheRelationshipType;
    private readonly IContextState _requestState;
    private readonly IDatabase _database;
    private readonly IErrorLookup _errorLookup;

    public XTreeContextDetection(
      ICacheRelationshipType cacheRelationshipType,
      IContextState requestState,
      IDatabase database,
      IErrorLookup errorLookup)
    {
      _cacheRelationshipType = cacheRelationshipType;
      _requestState = requestState;
      _database = database;
      _errorLookup = errorLookup;
    }

    public void Main(
      XmlDocument inDom,
      XmlDocument outDom,
      object eventData)
    {
      XmlElement itemNode = Soap.GetNotNullRequestItem(inDom, _errorLookup);
      CriteriaForRelationshipType criteria = CriteriaForRelationshipType.Name;
      string itemTypeName = itemNode.GetAttribute("type");
      if (string.IsNullOrEmpty(itemTypeName))
      {
        criteria = CriteriaForRelationshipType.ItemTypeId;
        itemTypeName = itemNode.GetAttribute("typeId");
      }

      RelationshipTypeInfo relTypeInfo = _cacheRelationshipType.GetRelTypeInfo(criteria, itemTypeName);
      if (relTypeInfo != null)
      {
        CheckIsItXTreeContext(relTypeInfo.Name, itemNode);
      }
    }

    private void CheckIsItXTreeContext(string relshipName, XmlNode itemNode)
    {
      // When this map is absent from request state, no key is checked, hasContext stays false and
      // the method throws.
      var xTreeBeforeUpdateInfo = (Dictionary<string, ExtendedClassification.DataMigration.XTreeMigrationModel>)_requestState["XTreeBeforeUpdateInfo"];
      bool hasContext = false;
      string sourceXClassId = XmlItem.GetItemProperty(itemNode, "source_id");
      if (xTreeBeforeUpdateInfo != null)
      {
        foreach (string classifTreeId in xTreeBeforeUpdateInfo.Keys)
        {
          // Relationship names not listed below match no case and leave hasContext false, so an
          // update of any other relationship type throws.
          switch (relshipName)
          {
            case "xClass":
              // source_id contains the id of the owner tree, so there is no doubt about the previous context
              if (!string.IsNullOrEmpty(sourceXClassId) &&
                classifTreeId == XmlItem.GetItemProperty(itemNode, "source_id"))
              {
                hasContext = true;
              }

              break;
            // For these relationships the tree is taken first from the item's xtree_id attribute
            // and, failing that, from the tree that owns the source class. Both comparisons ignore
            // case, and once hasContext is true it stays true for the later keys.
            case "xClass_xPropertyDefinition":
            case "xClass_xPropValue_Perm":
            case "xClass_xProperty_Flatten":
            case "xClass_Classification_Perm":
              {
                var xtreeId = itemNode.Attributes?["xtree_id"]?.Value;
                if (!string.IsNullOrEmpty(xtreeId) && !hasContext)
                {
                  hasContext = string.Equals(xtreeId, classifTreeId, StringComparison.OrdinalIgnoreCase);
                }

                if (!string.IsNullOrEmpty(sourceXClassId) && !hasContext)
                {
                  hasContext = string.Equals(GetSourceTreeId(sourceXClassId), classifTreeId, StringComparison.OrdinalIgnoreCase);
                }

                break;
              }
          }
        }
      }

      if (!hasContext)
      {
        throw new ArgumentException(_errorLookup.Lookup("XClassification_UpdateNotInXTreeContext", relshipName));
      }
    }

    /// <summary>
    /// Finds the tree that owns a class by joining xClassificationTree to XClass on source_id. Zero
    /// rows or more than one row raise NotSupportedException, so a returned value is always the
    /// single owning tree's id.
    /// </summary>
    private string GetSourceTreeId(string classId)
    {
      var crit = new ItemCriteria(_errorLookup, "cls.id", classId);
      var p = new InnovatorDBCommandParameterCollection(crit);
      string qry = $@" SELECT tree.id  FROM {_database.InnDatabase.GetTableName("xClassificationTree")} tree  INNER JOIN {_database.InnDatabase.GetTableName("XClass")} cls on cls.source_id = tree.id  WHERE {crit.SqlClause}";
      string retSourceId;
      using (var res = _database.InnDatabase.ExecuteSelectCommand(qry, p))
      {
        if (res.Eof || res.RowsNumber > 1)
        {
          throw new NotSupportedException();
        }

        retSourceId = (string)res["id"];
      }

      return retSourceId;
    }
  }
}
