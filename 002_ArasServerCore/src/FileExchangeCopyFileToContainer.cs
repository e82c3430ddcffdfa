/*
 * Copies an item through the export/import service, then edits the resulting File so that its
 * permission_id is the File item type's default Allowed Permission and its team_id is the default
 * value of File's team_id property. The permission is fetched before the copy, and the edit is
 * skipped when the copy response has a fault. The edit runs under the granted super user identity,
 * which the using block releases once ApplyItem returns. The same outDom receives the output of
 * the permission get, the copy and the edit in turn.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
  internal class FileExchangeCopyFileToContainer : IInternalMethod
  {
    private readonly IApplyItem _applyItem;
    private readonly ICacheItemType _cacheItemType;
    private readonly ICacheProperties _cacheProperties;
    private readonly IGetItem _getItem;
    private readonly IErrorLookup _errorLookup;
    private readonly IExportImport _exportImport;
    private readonly ISecurityPermissions _secPermissions;

    public FileExchangeCopyFileToContainer(IApplyItem applyItem, ICacheItemType cacheItemType, ICacheProperties cacheProperties, IGetItem getItem, IErrorLookup errorLookup, IExportImport exportImport, ISecurityPermissions secPermissions)
    {
      _applyItem = applyItem;
      _cacheItemType = cacheItemType;
      _cacheProperties = cacheProperties;
      _getItem = getItem;
      _errorLookup = errorLookup;
      _exportImport = exportImport;
      _secPermissions = secPermissions;
    }

    public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
    {
      ItemTypeInfo fileItemTypeInfo = _cacheItemType.GetItemType(CriteriaType.Name, "File");
      PropertyInfo teamIdPropInfo = _cacheProperties.GetPropertyInfo(fileItemTypeInfo.Id, "team_id");

      XmlDocument getItemDom = BaseXml.CreateNewXMLDocument();
      getItemDom.LoadXml(
        "<Item type='Allowed Permission' action='get' select='related_id(id)'>" +
        "	<is_default>1</is_default>" +
        "	<source_id>" + fileItemTypeInfo.Id + "</source_id>" +
        "</Item>");

      _getItem.GetItem(getItemDom, outDom);
      // The permission id must be read here, because CopyItem2Internal writes its own response
      // into the same outDom next.
      string allowedPermissionId = Soap.GetNotNullResponseItem(outDom, _errorLookup).SelectSingleNode("related_id/Item/@id").Value;

      _exportImport.CopyItem2Internal(inDom, outDom);

      if (Soap.HasAnyFault(outDom))
      {
        return;
      }

      XmlElement fileItem = Soap.GetNotNullResponseItem(outDom, _errorLookup);
      getItemDom.LoadXml(
        "<Item type='File' id='" + fileItem.GetAttribute("id") + "' action='edit'>" +
        "	<permission_id>" + allowedPermissionId + "</permission_id>" +
        "	<team_id>" + teamIdPropInfo.DefaultValue + "</team_id>" +
        "</Item>");
      // The edit is applied inside this scope, so it is made with super user identity rather than
      // the caller's.
      using (_secPermissions.GrantIdentity(SysIdentities.SuperUser))
      {
        _applyItem.ApplyItem(getItemDom, outDom);
      }
    }
  }
}
