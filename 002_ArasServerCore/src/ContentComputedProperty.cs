/*
 * Holds one computed content property: its id, owner id, the id of the computing method and the
 * dependency rows that belong to it.
 */
using System.Collections.Generic;

namespace Aras.Server.Core;

internal class ContentComputedProperty
{
    public ContentComputedProperty(string id, string sourceId, string computedMethodId,
        List<ContentComputedPropertyDependency> computedPropertyDependencies)
    {
        Id = id;
        SourceId = sourceId;
        ComputedMethodId = computedMethodId;
        ComputedPropertyDependencies = computedPropertyDependencies;
    }

    internal string Id { get; }
    internal string SourceId { get; }
    internal string ComputedMethodId { get; }
    /// <summary>
    /// The list is stored as passed and is not copied, so later changes to it show here.
    /// </summary>
    internal List<ContentComputedPropertyDependency> ComputedPropertyDependencies { get; }
}
