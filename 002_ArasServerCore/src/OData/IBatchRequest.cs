using System.Collections.Generic;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// An OData $batch request: its parts in the order sent, each answered in place, and the
    /// multipart response built from their answers.
    /// </summary>
    internal interface IBatchRequest
    {
        IEnumerable<IBatchRequestPart> RequestParts { get; }

        /// <summary>
        /// The multipart/mixed response of the batch. Parts that were not run (after a failed part
        /// when the client did not ask to continue on error) are left out.
        /// </summary>
        IODataResponse GetODataResponse(bool continueOnError);
    }
}
