/*
 * Bundles the input for finding non-persistent UniDr info: a destination item id and its item type
 * id. Both are set in the constructor and are read-only.
 */
namespace Aras.Server.Core.AccessControl.Domain
{
    internal class GetNonPersistentUniDrInfoByDestinationIdContext
    {
        public GetNonPersistentUniDrInfoByDestinationIdContext(string destinationId, string destinationItemTypeId)
        {
            this.DestinationId = destinationId;
            this.DestinationItemTypeId = destinationItemTypeId;
        }

        public string DestinationId { get; }
        public string DestinationItemTypeId { get; }
    }
}
