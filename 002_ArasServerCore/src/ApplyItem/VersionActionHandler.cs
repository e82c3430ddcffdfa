/*
 * Handles only the version item action, through IVersionItem.VersionItem.
 */
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.ApplyItem;

[ItemAction("version")]
internal sealed class VersionActionHandler : IActionHandler
{
    private readonly IVersionItem _versionItem;

    public VersionActionHandler(IVersionItem versionItem)
    {
        _versionItem = versionItem;
    }

    public void Apply(XmlDocument inDom, XmlDocument outDom)
    {
        // Both documents pass through unchanged.
        _versionItem.VersionItem(inDom, outDom);
    }
}
