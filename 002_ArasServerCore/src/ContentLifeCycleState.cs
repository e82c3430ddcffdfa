/*
 * Immutable record of one lifecycle state linked to a content type, with its tracking mode already
 * parsed from the stored string by EnumControl.GetTrackingMode.
 */
namespace Aras.Server.Core
{

    using Aras.Server.Core.Abstractions.Internal;

    
    internal class ContentLifeCycleState
    {
        public ContentLifeCycleState(
            string id,
            string sourceId,
            string lifeCycleStateId,
            TrackingMode trackingMode)
        {
            this.Id = id;
            this.SourceId = sourceId;
            this.LifeCycleStateId = lifeCycleStateId;
            this.TrackingMode = trackingMode;
        }

		
        internal string Id { get; }

        internal string SourceId { get; }

        internal string LifeCycleStateId { get; }

        internal TrackingMode TrackingMode { get; }
    }
}
