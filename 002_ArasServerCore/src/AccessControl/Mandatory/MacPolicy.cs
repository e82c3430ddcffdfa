/*
 * Immutable holder of a mandatory access control policy: identity fields, five permission
 * conditions, the item types it applies to and the identities exempt from it. All values are set
 * once in the constructor and exposed through get-only properties.
 */
#nullable enable

using System.Collections.Generic;
using System.Diagnostics;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    internal class MacPolicy
    {
        /// <summary>
        /// Shown by the debugger through the DebuggerDisplay attribute, where nq drops the
        /// surrounding quotes.
        /// </summary>
        private string DebuggerDisplay => $"MacPolicy: {Id} {Name}";

        public string Id { get; }

        public string Name { get; }

        public string Description { get; }

        public MacCondition ShowPermissionWarning { get; }

        public MacCondition Discover { get; }

        public MacCondition Get { get; }

        public MacCondition Update { get; }

        public MacCondition Delete { get; }

        public IReadOnlyCollection<ItemTypeInfo> AppliedTo { get; }

        public IReadOnlyCollection<IdentityInfo> ExemptIdentities { get; }

        public MacPolicy(
            string id,
            string name,
            string description,
            MacCondition get,
            MacCondition update,
            MacCondition delete,
            MacCondition discover,
            MacCondition showPermissionWarning,
            IReadOnlyCollection<ItemTypeInfo> appliedTo,
            IReadOnlyCollection<IdentityInfo> exemptIdentities)
        {
            Id = id;
            Name = name;
            Description = description;
            ShowPermissionWarning = showPermissionWarning;
            Discover = discover;
            Get = get;
            Update = update;
            Delete = delete;
            AppliedTo = appliedTo;
            ExemptIdentities = exemptIdentities;
        }

        /// <summary>
        /// Yields exactly five conditions in the fixed order Get, Update, Delete, Discover,
        /// ShowPermissionWarning. Slots that the mappers filled with MacCondition.Empty are yielded
        /// too, so callers see placeholders rather than fewer items.
        /// </summary>
        public IEnumerable<MacCondition> EnumerateConditions()
        {
            yield return Get;
            yield return Update;
            yield return Delete;
            yield return Discover;
            yield return ShowPermissionWarning;
        }
    }
}
