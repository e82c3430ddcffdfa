/*
 * Describes one derived relationship: its id, the departure and destination item type ids, and an
 * optional implementation query. The class is marked serializable, and the constructor sets every
 * value once.
 */
namespace Aras.Server.Core.AccessControl.Domain
{
    using System;

    [Serializable]
    internal class DerivedRelationshipInfo
    {
        public string Id { get; }

        /// <summary>
        /// This can be null or empty. DomainAccessSqlGenerator then uses the shared
        /// unidr_Relationship query for this relationship instead of a generated one.
        /// </summary>
        public string ImplementationQuery { get; }

        public string DepartureItemTypeId { get; }

        public string DestinationItemTypeId { get; }

        internal DerivedRelationshipInfo(string id, string implementationQuery, string departureItemTypeId, string destinationItemTypeId)
        {
            this.Id = id;
            this.ImplementationQuery = implementationQuery;
            this.DepartureItemTypeId = departureItemTypeId;
            this.DestinationItemTypeId = destinationItemTypeId;
        }
    }
}
