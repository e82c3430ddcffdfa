namespace Aras.Server.Core
{
    /// <summary>
    /// Cached relationship type definitions.
    /// </summary>
    internal interface ICacheRelationshipType
    {
        /// <summary>
        /// Get list of RelationshipTypeInfo objects for relationships that exists for item type with sourceId.
        /// </summary>
        List<RelationshipTypeInfo> GetRelTypesList(string sourceId, bool includeForAlls);

        /// <summary>
        /// Returns info about a relationship type identified by criteria type and value.
        /// Throws <see cref="RelationshipTypeNotFoundException"/> if the relationship type was not found.
        /// </summary>
        RelationshipTypeInfo GetRelTypeInfo(CriteriaForRelationshipType criteriaType, string criteriaValue);

        /// <summary>
        /// Returns info about a relationship type identified by criteria type and value, or null if not found.
        /// </summary>
        RelationshipTypeInfo TryGetRelTypeInfo(CriteriaForRelationshipType criteriaType, string criteriaValue);

        /// <summary>
        /// Get list of RelationshipTypeInfo objects for relationships that exists for item type with relatedId.
        /// </summary>
        /// <param name="relatedId">item type id</param>
        List<RelationshipTypeInfo> GetUsedasRelTypesList(string relatedId);
    }
}
