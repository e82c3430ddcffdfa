/*
 * Carries the destination item type id that
 * SqlDerivedRelationshipInfoUnderDomainAccessControlQuery uses as its key into the cached
 * relationships.
 */
namespace Aras.Server.Core.AccessControl.Domain
{
    internal sealed class DerivedRelationshipInfoUnderDomainAccessControlContext
    {
        public string DestinationItemTypeId { get; }

        public DerivedRelationshipInfoUnderDomainAccessControlContext(string destinationItemTypeId)
        {
            this.DestinationItemTypeId = destinationItemTypeId;
        }
    }
}
