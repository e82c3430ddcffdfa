/*
 * Parses dynamic assembly files into Items and fetches one file for a 3D view definition and
 * viewer. NotProcessedItemReason names the lock, missing-XML and permission reasons.
 */
using System.Collections.Generic;
using Aras.IOM;

// ReSharper disable once CheckNamespace
namespace Aras.Server.Core.DynamicProductNavigation
{
    internal enum NotProcessedItemReason
    {
        LockedByUser,
        XmlIsAbsent,
        InsufficientPermissions
    }

    internal interface ISelectDynamicAssemblyFilesBusinessLogic
    {
        IEnumerable<Item> ParseDynamicAssemblyFiles();

        Item GetDynamicAssemblyFile(ThreeDViewDefinitionData definitionData, Item dynamicViewer);
    }
}
