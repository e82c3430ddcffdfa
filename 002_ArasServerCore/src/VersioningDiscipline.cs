/*
 * Base of the versioning disciplines, fixing defaults for the update, create, copy, unlock,
 * promote and float paths that subclasses override where they differ. By default there are no
 * extra query columns or joins, no per-row aspect, versioning is allowed for any set, new items
 * and copies get new_version '1', and promotion to a released state stamps dates.
 * UpdateItemAfterVersion retargets the item at the new version ids and reapplies the update.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Lifecycle.Abstractions.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Aras.Server.Core
{
  internal abstract class VersioningDiscipline
  {
    protected const char doVersionTrue = '0';
    protected const char doVersionFalse = '1';

    /// <summary>
    /// Exact ordinal match on version="0"; any other value or a missing attribute leaves versioning
    /// allowed.
    /// </summary>
    protected static bool VersioningIsProhibitedForItem(XmlElement item)
    {
      return string.Equals(item.GetAttribute("version"), '0'.ToString(), StringComparison.Ordinal);
    }

    internal virtual bool LockNewInstanceOnVersion
    {
      get
      {
        return true;
      }
    }

    internal virtual bool UnlockOldInstanceOnVersion
    {
      get
      {
        return true;
      }
    }

    internal abstract bool DoVersionOnUpdate(
      UpdatedItemInfoFromDb updatableItemInfo,
      XmlElement item);

    internal virtual bool AllowUpdateWithoutLock
    {
      get
      {
        return false;
      }
    }

    internal virtual string GetColumnsForUpdatableItemInfo(
      IInnovatorDatabase innovatorDatabase,
      InnovatorDBCommandParameterCollection sqlParams,
      string tableAlias)
    {
      return string.Empty;
    }

    internal virtual UpdatedItemInfoFromDb.DoVersionAspectInfo GetDoVersionAspectInfo(
      IInnovatorDataSet rs)
    {
      return null;
    }

    internal virtual string GetJoinsForUpdatableItemInfo(
      ItemTypeInfo itemType,
      ICacheItemType cacheItemType,
      ICacheRelationshipType cacheRelationshipType,
      IDatabase db,
      ItemCriteria criteria,
      string tableAlias)
    {
      return string.Empty;
    }

    internal virtual bool AreAllowedForVersion(
      IEnumerable<UpdatedItemInfoFromDb.DoVersionAspectInfo> versionedItems)
    {
      return true;
    }

    /// <summary>
    /// Copies the first character of a non-empty new_version property into value and returns true,
    /// so "1" gives '1'; when the property is absent or empty, value is left unchanged and false is
    /// returned.
    /// </summary>
    protected static bool UseNewValueFromClientOrLC(
      XmlElement item,
      ref char value)
    {
      bool flag = false;
      if (XmlItem.ItemPropertyExists(item, "new_version"))
      {
        string nodeElement = BaseXml.GetNodeElement(item, "new_version");
        if (!string.IsNullOrEmpty(nodeElement))
        {
          value = nodeElement[0];
          flag = true;
        }
      }
      return flag;
    }

    internal virtual char GetNewVersionValueForNewItem(
      XmlElement item,
      IGetItem getItem)
    {
      return '1';
    }

    internal virtual string GetNewVersionValueForNewItem(
      CopyItemOptions copyItemOptions)
    {
      return '1'.ToString();
    }

    internal virtual string GetSqlToSetNewVersionValueForUnlockedItem(
      InnovatorDBCommandParameterCollection pars)
    {
      return string.Empty;
    }

    internal virtual string GetSqlToSetVersionPropertiesOnPromote(
      LifeCycleStateInfo lifeCycleState,
      SetItemStateInstructions instructions,
      IInnovatorDatabase connection,
      InnovatorDBCommandParameterCollection sqlParams)
    {
      // release_date gets @utcNow only if null, and effective_date only if both were null; SET
      // expressions see pre-update values, so stamping release_date does not change the
      // effective_date test. The caller must supply @utcNow.
      return lifeCycleState.SetIsReleased ? "release_date=CASE WHEN release_date IS NULL THEN @utcNow ELSE release_date END, effective_date=CASE WHEN release_date IS NULL AND effective_date IS NULL THEN @utcNow  ELSE effective_date END" : string.Empty;
    }

    internal virtual void UpdateItemAfterVersion(
      ItemTypeInfo itInfo,
      XmlElement item,
      VersionItemOptions versionItemInstructions,
      XmlDocument outDom,
      ItemCriteria itemCriteria,
      Dictionary<string, string> oldIdsNewIds,
      Dictionary<string, HashSet<string>> newIdsGroupedByState,
      IUpdateItem updateItemProxy)
    {
      // All new ids are targeted; with Id criteria only the first is used.
      VersioningDiscipline.UpdateItemAfterVersion_SetIdListAttribute(item, itemCriteria.CriteriaType, oldIdsNewIds.Values.ToArray<string>());
      UpdateItemInstructions updateItemInstructions = new UpdateItemInstructions();
      // AllowDoVersion is off so the update does not request a further version; lock and
      // permission choices come from the version request.
      updateItemInstructions.AllowDoVersion = false;
      updateItemInstructions.IgnorePermissions = versionItemInstructions.IgnorePermissions;
      updateItemInstructions.AllowUpdateWithoutLock = versionItemInstructions.AllowUpdateWithoutLock;
      updateItemInstructions.OldIdsNewIds = oldIdsNewIds;
      updateItemProxy.UpdateItem(item.OwnerDocument, updateItemInstructions, outDom);
    }

    internal virtual SqlFloatStatement GetSqlClauseToFloatViaSQL(
      ICacheItemType cacheItemType,
      ICacheLifecycle cacheLifecycle,
      ICacheRelationshipType cacheRelationshipType,
      IDatabase db,
      IErrorLookup errorLookup,
      ItemTypeInfo itemType,
      string joins,
      InnovatorDBCommandParameterCollection pars,
      FloatMode floatMode)
    {
      return new SqlFloatStatement(SqlFloatStatement.GetDefaultClause(floatMode), joins);
    }

    /// <summary>
    /// With Id criteria the target becomes id=ids[0], which throws on an empty list; otherwise a
    /// comma-separated idlist. The where attribute is removed in both cases so only the new ids are
    /// addressed.
    /// </summary>
    protected static void UpdateItemAfterVersion_SetIdListAttribute(
      XmlElement item,
      ItemCriteriaType criteriType,
      IList<string> ids)
    {
      if (criteriType == ItemCriteriaType.Id)
      {
        item.RemoveAttribute("idlist");
        item.RemoveAttribute("where");
        item.SetAttribute("id", ids[0]);
      }
      else
      {
        item.RemoveAttribute("id");
        item.RemoveAttribute("where");
        item.SetAttribute("idlist", string.Join(",", ids));
      }
    }
  }
}
