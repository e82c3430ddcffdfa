/*
 * Holds the ids of one allowed-permission row: its own id, its owner SourceId and a permission id.
 */
namespace Aras.Server.Core;

internal class ContentElementAllowedPermission
{
    public ContentElementAllowedPermission(string id, string sourceId, string permissionId)
    {
        Id = id;
        SourceId = sourceId;
        PermissionId = permissionId;
    }

    internal string Id { get; }
    internal string SourceId { get; }
    internal string PermissionId { get; }
}
