/*
 * Answers whether every secured function that an item type permission depends on already exists in
 * the database's secured schema. On the first Ask call, names are read from
 * INFORMATION_SCHEMA.ROUTINE_COLUMNS into an in-memory set. After that, MarkAdded and MarkDeleted
 * keep the set in step with functions the caller creates or drops, so later answers need no
 * further query.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Aras.Server.Core.AccessControl
{
    internal class IsAllDependsOnExistQuery : IIsAllDependsOnExistQuery
    {
        private const string CheckDependenciesQueryTemplate = @"
SELECT TABLE_NAME
FROM INFORMATION_SCHEMA.ROUTINE_COLUMNS 
WHERE TABLE_SCHEMA = 'secured'
GROUP BY TABLE_NAME";

        private readonly ICacheItemType _cacheItemType;
        private readonly IDatabase _database;
        /// <summary>
        /// Filled from the database on load; MarkAdded and MarkDeleted add and remove upper-cased
        /// names. An empty set is what makes Ask load it.
        /// </summary>
        private readonly HashSet<string> _existedSecuredFunctionNames = new HashSet<string>();
        /// <summary>
        /// Stays false until the first load. Until then MarkAdded and MarkDeleted do nothing, since
        /// the later load reads the current state anyway.
        /// </summary>
        private bool _isMadeRequestFromServer;

        public IsAllDependsOnExistQuery(ICacheItemType cacheItemType, IDatabase database)
        {
            _cacheItemType = cacheItemType;
            _database = database;
        }

        public bool Ask(IItemTypePermission permission)
        {
            if (permission == null)
            {
                throw new ArgumentNullException(nameof(permission));
            }

            var dependsOn = new HashSet<string>(
                permission
                    .DependsOn
                    .Select(n => _cacheItemType.TryGetItemType(CriteriaType.Name, n))
                    .Where(it => it != null)
                    .Select(it => it.InstanceData.ToUpperInvariant()));

            // Unknown item type names are dropped and duplicates collapse. For example, DependsOn
            // [A, B] with only A resolvable gives a set of 1, which is fewer than 2, so the answer
            // is false.
            if (dependsOn.Count < permission.DependsOn.Count)
            {
                return false;
            }

            // Whenever the set is empty, the names are loaded again. This includes the case where
            // the query returned no rows and the case where every tracked name was deleted.
            if (_existedSecuredFunctionNames.Count == 0)
            {
                var innovatorDbParameter = new InnovatorDBCommandParameterCollection();
                IInnovatorDataSet queryResult = _database.InnDatabase.ExecuteSelectCommand(CheckDependenciesQueryTemplate, innovatorDbParameter);
                while (!queryResult.Eof)
                {
                    _existedSecuredFunctionNames.Add(queryResult.GetValue<string>("TABLE_NAME"));
                    queryResult.MoveNext();
                }

                _isMadeRequestFromServer = true;
            }

            int matchesCount = _existedSecuredFunctionNames.Intersect(dependsOn).Count();
            // Every resolved name must be present. With 2 dependencies and only one found in the
            // set, 1 ≠ 2 and the result is false.
            return matchesCount == permission.DependsOn.Count;
        }

        public void MarkAdded(string securedFunctionName)
        {
            if (_isMadeRequestFromServer)
            {
                _existedSecuredFunctionNames.Add(securedFunctionName.ToUpperInvariant());
            }
        }

        public void MarkDeleted(string securedFunctionName)
        {
            if (_isMadeRequestFromServer)
            {
                _existedSecuredFunctionNames.Remove(securedFunctionName.ToUpperInvariant());
            }
        }
    }
}
