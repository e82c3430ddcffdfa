/*
 * Finds vault data for a file: its name, all vaults holding it, optionally non-stale only, one
 * non-stale vault, the preferred vault as a string, and a VaultInfo from an item element.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IVaultFileManager
    {
        string GetFileName(ItemTypeInfo fileItemTypeInfo, string fileId);
        List<VaultInfo> GetAllFileVaults(string fileId, bool nonStaleOnly);
        VaultInfo GetNonStaleVault(string fileId, XmlDocument outDom);
        string GetPreferableVaultForFile(string fileId, XmlDocument outDom);
        VaultInfo FixFileLocated(XmlElement item);
    }
}
