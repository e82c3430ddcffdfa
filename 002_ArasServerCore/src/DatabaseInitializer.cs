/*
 * Rebuilds SQL modules, permission secured functions and token protected functions, then builds
 * the storage crypto algorithm, at most once per database name while the completion flag stays in
 * application state. Initialize checks the flag, takes a static lock shared by all instances and
 * all databases, checks again, and only then rebuilds and sets the flag. Because the lock is
 * static, a first-time rebuild for one database makes first-time callers for other databases wait.
 */
using System.Collections.Generic;
using Aras.Common;
using Aras.Server.Core.AccessControl;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.SqlModule;
using Aras.Server.Core.Cryptography;

namespace Aras.Server.Core;

internal class DatabaseInitializer : IDatabaseInitializer
{
    private static readonly object RebuildInnovatorSqlModulesSyncRoot = new();
    private readonly IXProperties _xProperties;
    private readonly ITokenProtectedFunctions _tokenProtectedFunctions;
    private readonly IPermissions _permissions;
    private readonly IInnovatorSqlModules _innovatorSqlModules;
    private readonly IDistributedSynchronizerFactory _synchronizerFactory;
    private readonly IInnovatorApplicationState _applicationState;
    
    public DatabaseInitializer(
        ITokenProtectedFunctions tokenProtectedFunctions,
        IInnovatorApplicationState applicationState,
        IXProperties xProperties,
        IPermissions permissions,
        IInnovatorSqlModules innovatorSqlModules,
        IDistributedSynchronizerFactory synchronizerFactory)
    {
        _applicationState = applicationState;
        _xProperties = xProperties;
        _tokenProtectedFunctions = tokenProtectedFunctions;
        _permissions = permissions;
        _innovatorSqlModules = innovatorSqlModules;
        _synchronizerFactory = synchronizerFactory;
    }

    public void Initialize(string databaseName)
    {
        string rebuildInnovatorSqlModulesAppVariable = $"RebuildInnovatorSqlModulesOnce{databaseName}";

        // Fast path without the lock; the check repeats inside because another thread may finish
        // the rebuild while this one waits.
        if (_applicationState[rebuildInnovatorSqlModulesAppVariable] is not null)
            return;

        lock(RebuildInnovatorSqlModulesSyncRoot)
        {
            if (_applicationState[rebuildInnovatorSqlModulesAppVariable] is not null)
                return;
            
            Rebuild();
            // Set only after Rebuild returns, so a throwing rebuild leaves the flag unset and the
            // next call retries.
            _applicationState[rebuildInnovatorSqlModulesAppVariable] = true;
        }
    }
    
    private void Rebuild()
    {
        _innovatorSqlModules.Rebuild();

        // Permissions are read once, after the modules are rebuilt, and the same collection feeds
        // both secured function regeneration and the token protected rebuild.
        IReadOnlyCollection<IItemTypePermission> itemTypePermissions = _permissions.ItemTypePermissionFactory.GetAllPermissions();
        
        _permissions.ItemTypePermissionController.RegenerateSecuredFunctions(itemTypePermissions);

        if (_xProperties.IsXPropertiesSupported)
            _xProperties.RebuildSecuredFunction(null);

        _tokenProtectedFunctions.PerformInitialSqlModulesRebuild(itemTypePermissions);

        StorageSymmetricCryptoAlgorithmBuilder storageSymmetricCryptoAlgorithmBuilder = new (_synchronizerFactory);
        
        storageSymmetricCryptoAlgorithmBuilder.Build();

        // The algorithm is requested after Build and disposed when Rebuild returns; its value
        // isn't used here.
        using var _ = storageSymmetricCryptoAlgorithmBuilder.GetAlgorithm();
    }
}
