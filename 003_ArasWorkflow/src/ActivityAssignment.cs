/*
 * Holds one assignment's fields as read-only values, set once by an internal constructor;
 * PropertiesToSelect lists eight property names, one for each field.
 */
using Aras.IOM;

namespace Aras.Workflow;

public class ActivityAssignment
{
    public string Id { get; }
    public string Path { get; }
    internal string RelatedId { get; }
    internal string LockedById { get; }
    internal string ClosedOn { get; }
    internal bool IsRequired { get; }
    internal bool IsDisabled { get; }
    internal string VotingWeight { get; }
    internal static string[] PropertiesToSelect
    {
        // A new array is built on every read, so a caller that changes its copy does not affect
        // later reads.
        get { return new string[] { "id", "locked_by_id", "closed_on", "is_disabled", "is_required", "related_id", "path", "voting_weight" }; }
    }
    /// <summary>
    /// Argument order differs from property order: votingWeight comes before closedOn, so
    /// positional calls must follow this signature.
    /// </summary>
    internal ActivityAssignment(string id, string path, string relatedId, string lockedById, string votingWeight, string closedOn, bool isRequired, bool isDisabled)
    {
        this.Id = id;
        this.Path = path;
        this.RelatedId = relatedId;
        this.LockedById = lockedById;
        this.ClosedOn = closedOn;
        this.IsRequired = isRequired;
        this.IsDisabled = isDisabled;
        this.VotingWeight = votingWeight;
    }
}
