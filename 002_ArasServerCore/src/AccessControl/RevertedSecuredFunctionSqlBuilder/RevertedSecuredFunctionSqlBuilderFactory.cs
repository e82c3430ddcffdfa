/*
 * Chooses the SQL builder for an item type. When the derived relationship query returns entries
 * for the type, Create builds a DAC-plus-RBAC builder from them; otherwise it builds the RBAC-only
 * builder. The query is asked again on every Create call. The database and the non-persisting
 * derived relationship SQL generator are passed through to the builders.
 */
using System.Collections.Generic;
using System.Linq;

using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl.Domain;

namespace Aras.Server.Core.AccessControl.RevertedSecuredFunctionSqlBuilder
{
    internal class RevertedSecuredFunctionSqlBuilderFactory : IRevertedSecuredFunctionSqlBuilderFactory
    {
        private readonly IQuery<DerivedRelationshipInfoUnderDomainAccessControlContext, List<DerivedRelationshipInfo>>
            _getDerivedRelationshipInfoUnderDomainAccessControlQuery;
        private readonly IDatabase _database;
        private readonly INonPersistingDerivedRelationshipSqlGenerator _nonPersistingDerivedRelationshipSqlGenerator;

        public RevertedSecuredFunctionSqlBuilderFactory(IQuery<DerivedRelationshipInfoUnderDomainAccessControlContext, List<DerivedRelationshipInfo>> getDerivedRelationshipInfoUnderDomainAccessControlQuery
            , IDatabase database
            , INonPersistingDerivedRelationshipSqlGenerator nonPersistingDerivedRelationshipSqlGenerator)
        {
            _getDerivedRelationshipInfoUnderDomainAccessControlQuery = getDerivedRelationshipInfoUnderDomainAccessControlQuery;
            _database = database;
            _nonPersistingDerivedRelationshipSqlGenerator = nonPersistingDerivedRelationshipSqlGenerator;
        }

        IRevertedSecuredFunctionSqlBuilder IRevertedSecuredFunctionSqlBuilderFactory.Create(ItemTypeInfo itemType)
        {
            IRevertedSecuredFunctionSqlBuilder builder;

            var activeDrf = GetActiveDacOfItemType(itemType);

            // A null result and an empty list are treated alike: both fall back to the RBAC-only
            // builder.
            if (activeDrf != null && activeDrf.Any())
            {
                builder = new DacRbacRevertedSecuredFunctionSqlBuilder(_database, activeDrf, _nonPersistingDerivedRelationshipSqlGenerator);
            }
            else
            {
                builder = new RbacRevertedSecuredFunctionSqlBuilder(_database);
            }

            return builder;
        }

        /// <summary>
        /// Wraps the item type id in the query context and returns the list the query gives back.
        /// Create then checks that list for null and emptiness.
        /// </summary>
        private List<DerivedRelationshipInfo> GetActiveDacOfItemType(ItemTypeInfo itemTypeInfo)
        {
            var context = new DerivedRelationshipInfoUnderDomainAccessControlContext(itemTypeInfo.Id);
            return _getDerivedRelationshipInfoUnderDomainAccessControlQuery.Ask(context);
        }
    }
}
