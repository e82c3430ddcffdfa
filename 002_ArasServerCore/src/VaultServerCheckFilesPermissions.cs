/*
 * Checks that the caller may get every File listed in the request's comma-separated idlist
 * attribute, using the cached File item type.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Xml;

namespace Aras.Server.Core
{
    internal class VaultServerCheckFilesPermissions : IInternalMethod
    {
        private readonly ICacheItemType _cacheItemType;
        private readonly IPermissions _permissions;

        public VaultServerCheckFilesPermissions(ICacheItemType cacheItemType, IPermissions permissions)
        {
            _cacheItemType = cacheItemType;
            _permissions = permissions;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            string idList = inDom.SelectSingleNode("/Item[@type='File']").Attributes["idlist"].Value;
            ItemTypeInfo itemType = _cacheItemType.GetItemType(CriteriaType.Name, "File");
            // Spaces are removed before splitting, so "a, b" yields ids "a" and "b".
            _permissions.CheckPermissions(itemType, idList.Replace(" ", string.Empty).Split(','), PermissionType.CanGet);
        }
    }
}
