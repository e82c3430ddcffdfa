namespace Aras.Server.Core
{
    // This class contains information about an item, which may be needed during lifecycle promotions
    internal class PromoteItemInfo
    {
        /// <summary>
        /// Argument order differs from field order; current_state_id comes last here but is
        /// assigned first.
        /// </summary>
        internal PromoteItemInfo(string created_by_id, string managed_by_id, string owned_by_id, string team_id, string current_state_id)
        {
            CurrentStateId = current_state_id;
            CreatedById = created_by_id;
            ManagedById = managed_by_id;
            OwnedById = owned_by_id;
            TeamId = team_id;
        }
        internal readonly string CreatedById;
        internal readonly string ManagedById;
        internal readonly string OwnedById;
        internal readonly string CurrentStateId;
        internal readonly string TeamId;
    }
}
