/*
 * Produces a SQL string for the relationship described by a DerivedRelationshipInfo.
 */
using Aras.Server.Core.AccessControl.Domain;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface INonPersistingDerivedRelationshipSqlGenerator
    {

        string GenerateSql(DerivedRelationshipInfo derivedRelationshipInfo);
    }
}
