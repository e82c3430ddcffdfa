/*
 * Holds the input for finding persistent UniDr info, which is only a destination item id set once
 * at construction.
 */
namespace Aras.Server.Core.AccessControl.Domain
{
    internal class GetPersistentUniDrInfoByDestinationIdContext
    {
        public GetPersistentUniDrInfoByDestinationIdContext(string destinationId)
        {
            this.DestinationId = destinationId;
        }

        public string DestinationId { get; }
    }
}
