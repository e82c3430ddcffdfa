using System.Collections.Generic;
using Aras.IOM;

namespace Aras.IOME.ConflictDetection
{
    /// <summary>
    /// Checks a configuration item against conflict detection rules.
    /// </summary>
    public interface IConflictDetectionService
    {
        IEnumerable<ConflictDetectionResult> CheckForConflicts(Item configurationItem, IList<ServiceConflictDetectionRule> rules);
    }
}
