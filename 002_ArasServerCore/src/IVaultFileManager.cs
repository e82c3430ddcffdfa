/*
 * Declares vault queries for a file id: its name, all vaults filtered by nonStaleOnly, a non-stale
 * vault with an optional needId flag, and a preferable vault. It also declares FixFileLocated,
 * which works over an item element.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IVaultFileManager
    {
        string GetFileName(ItemTypeInfo fileItemTypeInfo, string fileId);
        List<string> GetAllFileVaults(string fileId, bool nonStaleOnly);
        string GetNonStaleVault(string fileId, XmlDocument outDom);
        string GetNonStaleVault(string fileId, XmlDocument outDom, bool needId);
        string GetPreferableVaultForFile(string fileId, XmlDocument outDom);
        string FixFileLocated(XmlElement item);
    }
}
