/*
 * Shared base for the Morphae handlers: reads the Morphae id from the request, looks up the
 * ItemType the Morphae row points to, and rebuilds that ItemType's secured and token-protected
 * functions.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl;

namespace Aras.Server.Core;

internal abstract class UpdateRelatedSecuredFunction(ICache cache, IDatabase database, IErrorLookup errorLookup, IPermissions permissions, ITokenProtectedFunctions tokenProtectedFunctions)
{
  protected string GetMorphaeId(XmlDocument inDom) => Soap.GetNotNullRequestItem(inDom, errorLookup).GetAttribute("id");

  /// <summary>
  /// Returns null when no Morphae row with this id has a non-null RELATED_ID, for example before
  /// the row is first inserted.
  /// </summary>
  protected string GetRelatedId(string morphaeId)
  {
    var parameters = new InnovatorDBCommandParameterCollection();
    
    parameters.Add("@id", InnovatorDataType.item_, morphaeId);
    
    var dataSet = database.InnDatabase.ExecuteSelectCommand("SELECT [RELATED_ID] FROM [MORPHAE] WHERE [ID]=@id AND [RELATED_ID] IS NOT NULL", parameters);
    
    string str = null;
    
    if (!dataSet.Eof)
      str = (string) dataSet["RELATED_ID"];
    
    return str;
  }

  protected void UpdateSecuredFunctionById(string itemTypeId)
  {
    // A null id, as GetRelatedId returns when nothing is found, is ignored.
    if (itemTypeId == null)
      return;

    // The cached ItemType is cleared first so the permission lookup reads current data.
    cache.ClearCachedItemById(MethodConstants.ItemTypeItemType, itemTypeId);
    
    var permissionById = permissions.ItemTypePermissionFactory.GetPermissionById(itemTypeId);
    permissions.ItemTypePermissionController.RegenerateSecuredFunction(permissionById, RegenerationStrategy.All, RegenerationMode.Optimized);
    tokenProtectedFunctions.RegenerateTokenProtectedFunction(permissionById);
  }
}
