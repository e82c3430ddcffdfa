using System.Collections.Generic;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// One part of a $batch request: a single request, or a changeset whose requests are applied
    /// together.
    /// </summary>
    internal interface IBatchRequestPart
    {
        bool ContainsChangesets { get; }

        /// <summary>
        /// The requests of a changeset; empty for a single request.
        /// </summary>
        IEnumerable<IBatchRequestPart> Changesets { get; }

        /// <summary>
        /// The Content-ID of the part, by which later parts of a changeset refer to it.
        /// </summary>
        string ContentId { get; }

        BatchRequestData RequestData { get; }

        BatchResponseData ResponseData { get; }
    }
}
