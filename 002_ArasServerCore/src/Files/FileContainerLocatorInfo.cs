/*
 * One locator row: the file, the container item with its item type and property, and the locator's
 * own id.
 */
namespace Aras.Server.Core.Files
{
    internal class FileContainerLocatorInfo
    {
        internal string ContainerTypeId { get; set; }

        internal string ContainerId { get; set; }

        internal string ContainerPropertyName { get; set; }

        internal string FileId { get; set; }

        internal string Id { get; set; }
    }
}
