/*
 * Identifies a departure item and the derived relationship linking it to a destination. Both UniDr
 * queries produce it, and the applied-permission query sends it as ID1 and ID2.
 */
namespace Aras.Server.Core.AccessControl.Domain
{
    internal class UniDrInfo
    {
        internal string DepartureId { get; }
        internal string DerivedRelationshipId { get; }

        public UniDrInfo(string departureId, string derivedRelationshipId)
        {
            DepartureId = departureId;
            DerivedRelationshipId = derivedRelationshipId;
        }
    }
}
