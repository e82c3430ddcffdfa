/*
 * Handles the version item action by passing the input and output documents to the item-versioning
 * service.
 */
namespace Aras.Server.Core.ApplyItem;

using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

[ItemAction("version")]
internal sealed record Version(XmlDocument InDom, XmlDocument OutDom) : IAction;
internal sealed class VersionHandler(IVersionItem versionItem) : IActionHandler<Version>
{
    public void Invoke(Version action)
    {
        versionItem.VersionItem(action.InDom, action.OutDom);
    }
}
