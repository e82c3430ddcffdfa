/*
 * Holds one part of a batch request, which is either a single request or a changeset of requests,
 * together with a response object that starts empty and is filled in place.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// A part of a $batch request as BatchRequest.Parse reads it.
    /// </summary>
    internal class BatchRequestPart : IBatchRequestPart
    {
        internal BatchRequestPart(string contentId, BatchRequestData requestData, IList<IBatchRequestPart> changesets)
        {
            ContentId = contentId;
            RequestData = requestData;
            // A null list is replaced by an empty one, so callers can enumerate Changesets without
            // a null check.
            Changesets = changesets ?? new List<IBatchRequestPart>();
        }

        /// <summary>
        /// Only a null request marks a changeset, so a changeset part with no entries still counts
        /// as one.
        /// </summary>
        public bool ContainsChangesets => RequestData == null;

        public IEnumerable<IBatchRequestPart> Changesets { get; }

        public string ContentId { get; }

        public BatchRequestData RequestData { get; }

        public BatchResponseData ResponseData { get; } = new BatchResponseData();
    }
}
