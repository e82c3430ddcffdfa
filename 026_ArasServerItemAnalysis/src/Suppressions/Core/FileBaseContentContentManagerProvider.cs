/*
 * Lists the matching files of one folder as content sources, in a fixed order, and reads a file's
 * whole text only when its content is asked for. The folder is checked on every listing, so files
 * added later are picked up by the next call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Aras.Server.ItemAnalysis.Suppressions.Core
{
    /// <summary>
    /// The suppression rules an administrator puts in a folder (App_Data): the files
    /// "ItemAnalysisSuppressions*.xml". A missing folder gives no rules.
    /// </summary>
    internal class FileBaseContentContentManagerProvider : SuppressionContentManagerProvider
    {
        private const string FilePattern = "ItemAnalysisSuppressions*.xml";

        private readonly string _folderPath;

        public FileBaseContentContentManagerProvider(string folderPath)
        {
            _folderPath = folderPath;
        }

        public override IEnumerable<ISuppressionContentManager> GetSuppressionManagers()
        {
            // A null, empty or absent folder gives an empty list instead of letting
            // Directory.GetFiles fail.
            if (string.IsNullOrEmpty(_folderPath) || !Directory.Exists(_folderPath))
            {
                return Enumerable.Empty<ISuppressionContentManager>();
            }

            // Sorting by path, ignoring case, keeps the rules in the same order from call to call.
            return Directory.GetFiles(_folderPath, FilePattern)
                .OrderBy(path => path, System.StringComparer.OrdinalIgnoreCase)
                .Select(path => (ISuppressionContentManager)new FileContentManager(path))
                .ToList();
        }

        private sealed class FileContentManager : ISuppressionContentManager
        {
            public FileContentManager(string path)
            {
                Name = path;
            }

            public string Name { get; }

            public string GetContent()
            {
                return File.ReadAllText(Name);
            }
        }
    }
}
