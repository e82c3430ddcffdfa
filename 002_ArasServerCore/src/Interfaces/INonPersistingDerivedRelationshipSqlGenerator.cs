/*
 * Produces a SQL string from a given DerivedRelationshipInfo.
 */
using Aras.Server.Core.AccessControl.Domain;

namespace Aras.Server.Core.Interfaces
{
    internal interface INonPersistingDerivedRelationshipSqlGenerator
    {
        string GenerateSql(DerivedRelationshipInfo derivedRelationshipInfo);
    }
}
