/*
 * Holds one path's identifiers and flags as read-only values set by an internal constructor; only
 * Name is public. FilterDefaultPaths picks out the paths whose IsDefault flag is set.
 */
using System.Collections.Generic;
using System.Linq;

namespace Aras.Workflow;

public class WorkflowProcessPath
{
    internal WorkflowProcessPath(string id, string name, string sourceId, string relatedId, bool isDefault, bool isComplete, bool isOverride)
    {
        this.Id = id;
        this.Name = name;
        this.SourceId = sourceId;
        this.RelatedId = relatedId;
        this.IsDefault = isDefault;
        this.IsComplete = isComplete;
        this.IsOverride = isOverride;
    }

    internal string Id { get; }

    public string Name { get; }

    internal string SourceId { get; }

    internal string RelatedId { get; }

    internal bool IsDefault { get; }

    internal bool IsComplete { get; }

    internal bool IsOverride { get; }

    /// <summary>
    /// A null input gives an empty list instead of throwing; three paths with one default yield a
    /// one-item list, in input order.
    /// </summary>
    internal static List<WorkflowProcessPath> FilterDefaultPaths(
        IEnumerable<WorkflowProcessPath> pathList) =>
        pathList?.Where(p => p.IsDefault).ToList() ?? [];
}
