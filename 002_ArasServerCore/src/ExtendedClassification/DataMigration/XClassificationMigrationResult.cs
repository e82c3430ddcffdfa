/*
 * Collects AML strings grouped into add, delete and edit actions. Merge folds another result into
 * this one, so results from several steps can be gathered into a single set of lists.
 */
namespace Aras.Server.Core.ExtendedClassification.DataMigration;

using System.Collections.Generic;

internal class XClassificationMigrationResult
{
    public XClassificationMigrationResult()
    {
        this.AmlsWithAddAction = new List<string>();
        this.AmlsWithDeleteAction = new List<string>();
        this.AmlsWithEditAction = new List<string>();
    }

    internal List<string> AmlsWithAddAction { get; set; }

    internal List<string> AmlsWithDeleteAction { get; set; }

    internal List<string> AmlsWithEditAction { get; set; }

    /// <summary>
    /// Each list of the other result is appended after the existing entries, in its original order.
    /// Duplicates are kept, and a null argument changes nothing.
    /// </summary>
    internal void Merge(XClassificationMigrationResult otherMigrationResult)
    {
        if (otherMigrationResult != null)
        {
            if (otherMigrationResult.AmlsWithAddAction.Count > 0)
            {
                this.AmlsWithAddAction.AddRange(otherMigrationResult.AmlsWithAddAction);
            }

            if (otherMigrationResult.AmlsWithDeleteAction.Count > 0)
            {
                this.AmlsWithDeleteAction.AddRange(otherMigrationResult.AmlsWithDeleteAction);
            }

            if (otherMigrationResult.AmlsWithEditAction.Count > 0)
            {
                this.AmlsWithEditAction.AddRange(otherMigrationResult.AmlsWithEditAction);
            }
        }
    }
}
