/*
 * Creates, alters and drops the SQL functions in the secured schema that enforce item type
 * permissions. A regeneration pass reads the existing statement maps once. For each start
 * permission it then walks the dependents breadth-first when the strategy is All, rebuilding each
 * function. It calls MarkAdded and MarkDeleted on IIsAllDependsOnExistQuery so that dependency
 * checks see functions created earlier in the same pass. In Optimized mode, the expected CREATE
 * text is compared with the stored statement to skip unchanged functions and to choose ALTER over
 * CREATE; otherwise each function is dropped and recreated. Functions built with the fallback body
 * are tracked as temporary, so they can be rebuilt once their dependencies appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl
{
    internal class ItemTypePermissionController : IItemTypePermissionController
    {
        private readonly IDatabase _db;
        private readonly IItemTypePermissionFactory _itemTypePermissionFactory;
        private readonly IIsAllDependsOnExistQuery _isAllDependsOnExistQuery;

        public ItemTypePermissionController(IItemTypePermissionFactory itemTypePermissionFactory, IDatabase db, IIsAllDependsOnExistQuery isAllDependsOnExistQuery)
        {
            _itemTypePermissionFactory = itemTypePermissionFactory;
            _db = db;
            _isAllDependsOnExistQuery = isAllDependsOnExistQuery;
        }

        public void RegenerateSecuredFunction(IItemTypePermission permission, RegenerationStrategy strategy, RegenerationMode mode)
        {
            RegenerateSecuredFunctions(new[] { permission }, strategy, mode);
        }

        public void RegenerateSecuredFunction(string itemTypeId, RegenerationStrategy strategy, RegenerationMode mode)
        {
            IItemTypePermission permission = _itemTypePermissionFactory.GetPermissionById(itemTypeId);
            RegenerateSecuredFunctions(new[] { permission }, strategy, mode);
        }

        /// <summary>
        /// Uses strategy All with Optimized mode, so dependents are regenerated too and unchanged
        /// functions are skipped.
        /// </summary>
        public void RegenerateSecuredFunctions(IReadOnlyCollection<IItemTypePermission> securedFunctions)
        {
            RegenerateSecuredFunctions(securedFunctions, RegenerationStrategy.All, RegenerationMode.Optimized);
        }

        public void RegenerateSecuredFunctions(IEnumerable<IItemTypePermission> startItemTypePermissions, RegenerationStrategy strategy, RegenerationMode mode)
        {
            IEnumerable<IItemTypePermission> permissions = null;
            IDictionary<string, string> securedStatementMap = new Dictionary<string, string>();

            // Shared across all start permissions, so a function left temporary by one walk is
            // revisited by a later one.
            var temporarySecuredFunctions = new HashSet<string>();

            // permissions stays null unless the strategy is All. It is only read when walking
            // dependents, which also requires All.
            if (strategy == RegenerationStrategy.All)
            {
                permissions = _itemTypePermissionFactory.GetAllPermissions();
            }

            // Outside Optimized mode this map stays empty and is never consulted, so every
            // function is rewritten.
            if (mode == RegenerationMode.Optimized)
            {
                securedStatementMap = new SqlFunctionHelper(_db).GetFunctionStatementMap("secured", null);
            }

            IDictionary<string, string> innovatorStatementMap = new SqlFunctionHelper(_db).GetFunctionStatementMap("innovator", null);
            foreach (IItemTypePermission startItemTypePermission in startItemTypePermissions)
            {
                RegenerateSecuredFunction(startItemTypePermission, strategy, mode, temporarySecuredFunctions, securedStatementMap, innovatorStatementMap, permissions);
            }
        }

        private bool IsAllDependsOnExist(IItemTypePermission permission)
        {
            // An empty dependency list needs no database lookup.
            if (!permission.DependsOn.Any())
            {
                return true;
            }

            return _isAllDependsOnExistQuery.Ask(permission);
        }

        private void RegenerateSecuredFunction(IItemTypePermission startItemTypePermission, RegenerationStrategy strategy, RegenerationMode mode, HashSet<string> temporarySecuredFunctions, IDictionary<string, string> securedStatementMap, IDictionary<string, string> innovatorStatementMap, IEnumerable<IItemTypePermission> permissions)
        {
            // Per-walk set that keeps a permission reached by several paths from being rebuilt
            // twice, unless its function is still temporary.
            var regeneratedPermissionNames = new HashSet<string>();
            var nextPermissions = new Queue<IItemTypePermission>();

            nextPermissions.Enqueue(startItemTypePermission);

            while (nextPermissions.Count > 0)
            {
                IItemTypePermission currentPermission = nextPermissions.Dequeue();
                bool isRegeneratedPermissionName = !regeneratedPermissionNames.Add(currentPermission.Name);
                bool isKnownTemporaryFunction = temporarySecuredFunctions.Contains(currentPermission.Name);

                // Only a name already handled in this walk whose function is permanent is skipped.
                // A temporary one is rebuilt, since its dependencies may exist by now.
                if (isRegeneratedPermissionName && !isKnownTemporaryFunction)
                {
                    continue;
                }

                bool isAllDependsOnExist = IsAllDependsOnExist(currentPermission);
                SecuredFunction securedFunction = currentPermission.GetSecuredFunction(isAllDependsOnExist);
                string expectedSecuredFunctionStatement = GetCreateSecuredFunctionStatement(securedFunction);

                /*
                 * For performance purposes, we need to track can generated function permanent or not.
                 * E.g. we need to generate non permanent secured function because not all depends on exist
                 * then, after we create all depends on function the secured function need to be permanent.
                 */
                bool isPermanent = isAllDependsOnExist;

                bool updateNeeded = true;
                
                bool securedFunctionExists = false;
                if (mode == RegenerationMode.Optimized)
                {
                    // A missing key leaves the statement null. Null counts as not existing and
                    // never equals the expected text, so the function is created.
                    securedStatementMap.TryGetValue(currentPermission.InstanceData, out var actualSecuredFunctionStatement);
                    securedFunctionExists = !string.IsNullOrEmpty(actualSecuredFunctionStatement);
                    updateNeeded = !string.Equals(actualSecuredFunctionStatement, expectedSecuredFunctionStatement, StringComparison.Ordinal);
                }

                if (updateNeeded)
                {
                    // Marked temporary before applying; the mark is removed at the end only when
                    // the full body was used.
                    temporarySecuredFunctions.Add(currentPermission.Name);

                    if (mode == RegenerationMode.Optimized)
                    {
                        string securedFunctionSqlStatement = securedFunctionExists
                            ? GetAlterSecuredFunctionStatement(securedFunction)
                            : expectedSecuredFunctionStatement;
                        ApplySecuredFunction(securedFunctionSqlStatement, currentPermission.InstanceData);
                    }
                    else
                    {
                        DropSecuredFunction(currentPermission.InstanceData, false);
                        ApplySecuredFunction(expectedSecuredFunctionStatement, currentPermission.InstanceData);
                    }

                    if (mode == RegenerationMode.Optimized)
                    {
                        // Records the new text so that a later visit in the same pass compares
                        // against it and skips an identical rebuild.
                        securedStatementMap[currentPermission.InstanceData] = expectedSecuredFunctionStatement;
                    }

                    if (strategy == RegenerationStrategy.All)
                    {
                        // Every permission naming the current one in DependsOn is queued. For
                        // example, regenerating A queues B when B.DependsOn contains A. Because A
                        // was just marked added, B may then switch from the fallback body to the
                        // full one.
                        foreach (IItemTypePermission dependentPermission in permissions.Where(p => p.DependsOn.Contains(currentPermission.Name)))
                        {
                            nextPermissions.Enqueue(dependentPermission);
                        }
                    }

                    if (isPermanent)
                    {
                        temporarySecuredFunctions.Remove(currentPermission.Name);
                    }
                }

                // Runs even when no update was needed.
                currentPermission.OnAfterRegenerateSecuredFunction?.Invoke(innovatorStatementMap);
            }
        }

        public void CreateSecuredFunction(IItemTypePermission permission)
        {
            bool isAllDependsOnExist = IsAllDependsOnExist(permission);
            string securedFunctionStatement = GetCreateSecuredFunctionStatement(permission.GetSecuredFunction(isAllDependsOnExist));
            _db.InnDatabase.ExecuteSQL(securedFunctionStatement);
        }

        public void CreateSecuredFunction(string securedFunctionName, string securedFunctionBody)
        {
            string securedFunctionStatement = GetCreateSecuredFunctionStatement(new SecuredFunction(securedFunctionName, securedFunctionBody));
            _db.InnDatabase.ExecuteSQL(securedFunctionStatement);
        }

        private static string GetCreateSecuredFunctionStatement(SecuredFunction securedFunction)
        {
            // This CREATE text is also the form that Optimized mode compares against the stored
            // statement map.
            return string.Format(CultureInfo.InvariantCulture, @"CREATE {0}", securedFunction.ToSql());
        }

        private static string GetAlterSecuredFunctionStatement(SecuredFunction securedFunction)
        {
            return string.Format(CultureInfo.InvariantCulture, @"ALTER {0}", securedFunction.ToSql());
        }

        private void ApplySecuredFunction(string securedFunction, string securedFunctionName)
        {
            _db.InnDatabase.ExecuteSQL(securedFunction);
            // Marks the function as existing right after execution, so dependency checks later in
            // the pass count it.
            _isAllDependsOnExistQuery.MarkAdded(securedFunctionName);
        }

        public void DropSecuredFunction(string securedFunctionName, bool throwExceptionIfNotExists)
        {
            // With throwExceptionIfNotExists true, the existence check is skipped and the drop is
            // attempted directly.
            if (throwExceptionIfNotExists || _db.InnDatabase.SecuredFunctionExists(securedFunctionName))
            {
                new SqlFunctionHelper(_db).DropSqlFunction("secured", securedFunctionName);
            }
            // The tracker is told of the deletion whether or not a function was actually dropped.
            _isAllDependsOnExistQuery.MarkDeleted(securedFunctionName);
        }
    }
}
