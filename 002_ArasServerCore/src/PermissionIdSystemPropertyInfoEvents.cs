/*
 * Chooses the SQL value for permission_id when an item is copied. Relationships that use source
 * access take the permission of their copied source item. All other items get either null or the
 * command parameter.
 */
using System.Globalization;

namespace Aras.Server.Core
{
  internal class PermissionIdSystemPropertyInfoEvents : ItemPropertyInfoEvents
  {
    internal override bool OnCopy(OnPropertyCopyEventData copyEventData, ref string propertyNewValue)
    {
      if (copyEventData.ItemType.IsRelationshipAndUseSrcAccess)
      {
        string relSourceId = copyEventData.RecordSet.GetValue<string>("source_id");

        CopiedItemsList copiedItems = copyEventData.CopiedItems;
        // The source is first looked up among the copied items by its original id. The root item
        // is checked separately, and any other source throws NotImplementedException.
        if (!copiedItems.TryGetValue(relSourceId, out CopiedItemInfo copiedSrcInfo))
        {
          if (copiedItems.RootItemOriginalId == relSourceId)
          {
            copiedSrcInfo = copiedItems.RootItemCopiedAs;
          }
          else
          {
            throw new System.NotImplementedException("Property_permission_id_Info.OnCopy");
          }
        }

        // Example: a source A copied as A2 gives (SELECT permission_id FROM <table of A2's item
        // type> WHERE id=@p), with @p set to A2's new id.
        propertyNewValue = string.Format(CultureInfo.InvariantCulture, "(SELECT permission_id FROM {0} WHERE id={1})",
          copyEventData.DbConnection.GetTableName(copiedSrcInfo.ItemType.InstanceData),
          copyEventData.CommandParameter.Name);

        copyEventData.CommandParameter.Value = copiedSrcInfo.NewId;
      }
      else if (string.IsNullOrEmpty(copyEventData.NewPermissionId))
      {
        // An empty or null NewPermissionId writes a SQL null instead of the parameter.
        propertyNewValue = "null";
      }
      else
      {
        propertyNewValue = copyEventData.CommandParameter.Name;
      }

      return true;
    }
  }
}
