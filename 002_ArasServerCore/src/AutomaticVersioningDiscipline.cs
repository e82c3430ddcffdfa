/*
 * Decides versioning for items with the automatic discipline: an update makes a new version unless
 * the stored row is already marked new_version or the item element carries version="0".
 * GetColumnsForUpdatableItemInfo adds a computed do_version column to the query that loads the
 * updated row, GetDoVersionAspectInfo wraps each result row, and DoVersionOnUpdate reads that
 * wrapper back, so all three work on the same row set. New and copied items take their new_version
 * flag from the client, the lock owner or the copy options.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
  internal class AutomaticVersioningDiscipline : VersioningDiscipline
  {
    /// <summary>
    /// Holds the do_version flag of one row produced with the columns from
    /// GetColumnsForUpdatableItemInfo.
    /// </summary>
    private class DoVersionAspectInfo : UpdatedItemInfoFromDb.DoVersionAspectInfo
    {
      internal readonly bool DoVersion;

      internal DoVersionAspectInfo(IInnovatorDataSet rs)
      {
        this.DoVersion = Aras.VisualBasic.CompilerServices.Conversions.ToBoolean(rs["do_version", false]);
      }
    }

    internal override bool DoVersionOnUpdate(
      UpdatedItemInfoFromDb updatableItemInfo,
      XmlElement item)
    {
      // The cast expects an aspect built by this class's GetDoVersionAspectInfo; an aspect from
      // another discipline throws InvalidCastException.
      return ((AutomaticVersioningDiscipline.DoVersionAspectInfo) updatableItemInfo.doVersionAspect).DoVersion && !VersioningDiscipline.VersioningIsProhibitedForItem(item);
    }

    internal override string GetColumnsForUpdatableItemInfo(
      IInnovatorDatabase innovatorDatabase,
      InnovatorDBCommandParameterCollection sqlParams,
      string tableAlias)
    {
      string and0 = sqlParams.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Bool0);
      string and1 = sqlParams.AddConstantIfNeed(InnovatorDBCommandParameterCollection.ConstantParams.Bool1);
      // do_version is the inverse of new_version: new_version=1 gives do_version=0, so
      // DoVersionOnUpdate returns false, while any other value, NULL included, falls to ELSE and
      // gives 1.
      return "CASE WHEN " + tableAlias + ".new_version=" + and1 + " THEN " + and0 + " ELSE " + and1 + " END do_version";
    }

    internal override UpdatedItemInfoFromDb.DoVersionAspectInfo GetDoVersionAspectInfo(
      IInnovatorDataSet rs)
    {
      return new AutomaticVersioningDiscipline.DoVersionAspectInfo(rs);
    }

    internal override char GetNewVersionValueForNewItem(
      XmlElement item,
      IGetItem getItem)
    {
      char strInpVal = '\0';
      if (VersioningDiscipline.UseNewValueFromClientOrLC(item, ref strInpVal))
        return strInpVal;
      // Without a client value, an item created while locked (locked_by_id set) starts with
      // new_version '1', otherwise '0'.
      return !string.IsNullOrEmpty(getItem.GetRelId(item, "locked_by_id")) ? '1' : '0';
    }

    internal override string GetNewVersionValueForNewItem(
      CopyItemOptions copyItemOptions)
    {
      // A copy locked on creation gets '1', otherwise '0'.
      return char.ToString(copyItemOptions.LockItem ? '1' : '0');
    }

    internal override string GetSqlToSetNewVersionValueForUnlockedItem(
      InnovatorDBCommandParameterCollection pars)
    {
      // The fragment refers to the @version parameter added here, so both must go into the same
      // command.
      pars.Add("@version", InnovatorDataType.boolean_, '0');
      return "[new_version] = @version";
    }

    internal override void UpdateItemAfterVersion(
      ItemTypeInfo itInfo,
      XmlElement item,
      VersionItemOptions versionItemInstructions,
      XmlDocument outDom,
      ItemCriteria itemCriteria,
      Dictionary<string, string> oldIdsNewIds,
      Dictionary<string, HashSet<string>> newIdsGroupedByState,
      IUpdateItem updateItemProxy)
    {
      List<string> items0 = new List<string>();
      List<string> items1 = new List<string>();
      foreach (KeyValuePair<string, HashSet<string>> keyValuePair in newIdsGroupedByState)
      {
        HashSet<string> stringSet = keyValuePair.Value;
        items0.AddRange(stringSet);
      }
      UpdateItemInstructions updateItemInstructions = new UpdateItemInstructions();
      // AllowDoVersion is off so this follow-up update does not itself request another version.
      updateItemInstructions.AllowDoVersion = false;
      updateItemInstructions.IgnorePermissions = versionItemInstructions.IgnorePermissions;
      updateItemInstructions.OldIdsNewIds = oldIdsNewIds;
      XmlDocument ownerDocument = item.OwnerDocument;
      if (items1.Count > 0)
      {
        VersioningDiscipline.UpdateItemAfterVersion_SetIdListAttribute(item, itemCriteria.CriteriaType, items1);
        updateItemProxy.UpdateItem(ownerDocument, updateItemInstructions, outDom);
        if (Soap.HasAnyFault(outDom))
          return;
      }
      if (items0.Count <= 0)
        return;
      // The item element is changed in place: the new versions are flagged new_version '1' and it
      // is retargeted to their ids before the update runs on its owner document.
      XmlItem.SetItemProperty(item, "new_version", char.ToString('1'));
      VersioningDiscipline.UpdateItemAfterVersion_SetIdListAttribute(item, itemCriteria.CriteriaType, items0);
      bool firstUpdateRan = items1.Count > 0;
      XmlDocument secondOutDom = firstUpdateRan ? BaseXml.CreateNewXMLDocument() : outDom;
      updateItemProxy.UpdateItem(ownerDocument, updateItemInstructions, secondOutDom);
      if (!firstUpdateRan)
        return;
      if (Soap.HasAnyFault(secondOutDom))
        return;
      XmlNode result = outDom.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result");
      foreach (XmlNode xmlNode in secondOutDom.SelectNodes("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result/Item"))
        result.AppendChild(outDom.ImportNode(xmlNode, true));
    }
  }
}
