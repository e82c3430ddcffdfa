/*
 * Shared constants for file handling: item type names as strings, two fixed container ids, and a
 * lookup from special item type names to fixed ids. The file-container code uses them to build SQL
 * parameters and AML without querying for these ids.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.Files
{
    internal class CommonFileMethods
    {
        internal const string SystemFileContainerItemTypeName = "SystemFileContainer";
        internal const string FileContainerLocatorItemTypeName = "FileContainerLocator";
        internal const string FileItemTypeName = "File";

        internal const string GlobalFilesContainerId = "264BF59008574F2FA38AF306AF7889CE";
        internal const string OrphanedFilesContainerId = "7FCC332AE14D4556A9F8F76585CFCE16";

        /// <summary>
        /// Indexing a name that is not listed here throws KeyNotFoundException.
        /// </summary>
        internal static readonly Dictionary<string, string> SpecialItemTypes = new Dictionary<string, string>
        {
            { "FileContainerItems", "41EF49EFD2ED4F6EAB04C047681F33AC" },
            { "File", "8052A558B9084D41B9F11805E464F443" },
            { "FileContainerLocator", "45F28B3088E74905913152E9BE3B9B12" },
            { "Located", "5698BACD2A7A45D6AC3FA60EAB3E6566" },
            { "fr_Representation", "7AD385D642CA4B2184AB5401A3F6D99F" }
        };
    }
}
