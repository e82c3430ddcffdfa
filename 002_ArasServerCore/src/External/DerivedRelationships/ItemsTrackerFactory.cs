/*
 * Builds the derived-relationships change tracker by loading a separate assembly at run time and
 * handing its creator all eighteen services. Create loads the assembly by name, finds the one type
 * that implements the creator interface, builds it through its public parameterless constructor
 * and returns whatever CreateChangeTracker gives back. When the assembly file is absent, Create
 * returns a stub tracker only if a unit-test assembly is already loaded; otherwise the load error
 * propagates.
 */
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Reflection;
using Aras.Server.Core.Abstractions.Internal;
using System.IO;
using System;

namespace Aras.Server.Core.External.DerivedRelationships
{
    internal static class ItemsTrackerFactory
    {
        private const string DerivedRelationshipsAssemblyName = "Aras.DerivedRelationships";

        internal static IDerivedRelationshipsChangeTracker Create(
            ICache cache,
            Aras.IOM.IServerConnection serverConnection,
            IGetItem getItem,
            ICacheProperties cacheProperties,
            IXProperties xProperties,
            ICacheLifecycle cacheLifecycle,
            IGuidModule guidModule,
            IDatabase database,
            IErrorLookup errorLookup,
            ICacheItemType cacheItemType,
            II18NHelper i18NHelper,
            IPermissions permissions,
            ILoggerFactory loggerFactory,
            IRevisions revisions,
            ILogonUserInfo logonUserInfo,
            IInnovatorVariables variables,
            IMethodEvaluator methodEvaluator,
            ISessionI18nProvider sessionI18NProvider)
        {
            Assembly assembly;
            try
            {
                // Nothing is cached, so each Create call repeats the load and the type search.
                assembly = Assembly.Load(DerivedRelationshipsAssemblyName);
            }
            catch (FileNotFoundException)
            {
                // The test check compares the start of each loaded assembly's full name, ignoring
                // case.
                var isNetworkAssemblyLoaded = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.FullName.StartsWith("Aras.Server.Core.UnitTests", StringComparison.OrdinalIgnoreCase)) != null;
                if (isNetworkAssemblyLoaded)
                {
                    return new ChangeTrackerBaseStub();
                }
                // The bare throw rethrows the original FileNotFoundException with its stack trace
                // intact.
                throw;
            }

            // Single throws if the assembly has no implementing type or more than one.
            Type converterType = assembly.GetTypes().Single(t => typeof(IDerivedRelationshipsChangeTrackerCreator).IsAssignableFrom(t));
            ConstructorInfo constructor = converterType.GetConstructor(new Type[] { });
            if (constructor == null)
            {
                throw new ArgumentException($"{converterType.FullName} does not have public constructor with appropriate parameters");
            }
            // The services are passed through unchanged and in the parameter order of Create.
            return ((IDerivedRelationshipsChangeTrackerCreator)constructor.Invoke(new object[] { }))
                .CreateChangeTracker(
                    cache, 
                    serverConnection, 
                    getItem, 
                    cacheProperties, 
                    xProperties, 
                    cacheLifecycle, 
                    guidModule, 
                    database, 
                    errorLookup, 
                    cacheItemType, 
                    i18NHelper, 
                    permissions, 
                    loggerFactory, 
                    revisions, 
                    logonUserInfo, 
                    variables, 
                    methodEvaluator, 
                    sessionI18NProvider);
        }
    }
}
