/*
 * Chooses, per item type, which builder produces the reverted secured-function SQL for enterprise
 * search. When the derived-relationship query for the item type returns entries, the result is a
 * DacRbacRevertedSecuredFunctionSqlBuilder given the database, that list and the non-persisting
 * derived relationship SQL generator. Otherwise it is an RbacRevertedSecuredFunctionSqlBuilder
 * given only the database. The query runs on every Create call, and nothing is kept between calls.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.AccessControl.Domain;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.EnterpriseSearch;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.RevertedSecuredFunctionSqlBuilder
{
    internal class RevertedSecuredFunctionSqlBuilderFactory : IRevertedSecuredFunctionSqlBuilderFactory
    {
        private readonly IQuery<DerivedRelationshipInfoUnderDomainAccessControlContext,
            List<DerivedRelationshipInfo>>
            _getDerivedRelationshipInfoUnderDomainAccessControlQuery;

        private readonly IDatabase _database;
        private readonly INonPersistingDerivedRelationshipSqlGenerator _nonPersistingDerivedRelationshipSqlGenerator;

        public RevertedSecuredFunctionSqlBuilderFactory(
            IQuery<DerivedRelationshipInfoUnderDomainAccessControlContext,
                List<DerivedRelationshipInfo>> 
                getDerivedRelationshipInfoUnderDomainAccessControlQuery, 
            IDatabase database, 
            INonPersistingDerivedRelationshipSqlGenerator nonPersistingDerivedRelationshipSqlGenerator)
        {
            _getDerivedRelationshipInfoUnderDomainAccessControlQuery = getDerivedRelationshipInfoUnderDomainAccessControlQuery;
            _database = database;
            _nonPersistingDerivedRelationshipSqlGenerator = nonPersistingDerivedRelationshipSqlGenerator;
        }

        /// <summary>
        /// Explicit interface implementation, so Create is reachable only through
        /// IRevertedSecuredFunctionSqlBuilderFactory.
        /// </summary>
        IRevertedSecuredFunctionSqlBuilder IRevertedSecuredFunctionSqlBuilderFactory.Create(ItemTypeInfo itemType)
        {
            IRevertedSecuredFunctionSqlBuilder result;
            var dacList = GetActiveDacOfItemType(itemType);
            // A null result and an empty list both fall through to the RBAC-only builder.
            if (dacList != null && dacList.Any())
            {
                result = new DacRbacRevertedSecuredFunctionSqlBuilder(_database, dacList,
                    _nonPersistingDerivedRelationshipSqlGenerator);
            }
            else
            {
                result = new RbacRevertedSecuredFunctionSqlBuilder(_database);
            }

            return result;
        }

        private List<DerivedRelationshipInfo> GetActiveDacOfItemType(ItemTypeInfo itemTypeInfo)
        {
            // The query is keyed solely by the item type id.
            var context = new DerivedRelationshipInfoUnderDomainAccessControlContext(itemTypeInfo.Id);
            return
                _getDerivedRelationshipInfoUnderDomainAccessControlQuery.Ask(context);
        }
    }
}
