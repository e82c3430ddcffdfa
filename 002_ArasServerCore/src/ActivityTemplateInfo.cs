/*
 * Reads one row of the activity template query into fixed values, turning the is_start and is_end
 * text columns into flags.
 */
namespace Aras.Server.Core
{
    using System;
    using Aras.Server.Core.Abstractions.Internal;

    /// <summary>
    /// One Activity Template of a Workflow Map.
    /// </summary>
    [Serializable]
    internal class ActivityTemplateInfo
    {
        internal ActivityTemplateInfo(IInnovatorDataSet rs)
        {
            Id = rs.GetValue<string>("id");
            Name = rs.GetValue<string>("name");
            // Only the exact text "1" counts as true; "0", null or any other value gives false.
            IsStart = string.Equals(rs.GetValue<string>("is_start"), "1", StringComparison.Ordinal);
            IsEnd = string.Equals(rs.GetValue<string>("is_end"), "1", StringComparison.Ordinal);
        }

        internal string Id { get; }

        internal string Name { get; }

        internal bool IsStart { get; }

        internal bool IsEnd { get; }
    }
}
