/*
 * Registers the identity-list queries, commands and validators with an Autofac builder so that
 * each can be resolved by its own concrete type. Most are per-dependency, so every resolution gets
 * a new object. The configuration query, IdentityListDbContainer and the identities-container
 * factory are per lifetime scope, so one instance is shared inside a scope. The DB container and
 * the factory are also exposed through the security interfaces, so consumers that depend on those
 * interfaces receive them.
 */
using Aras.Server.Core.Application.IdentityList.ClearExpired;
using Aras.Server.Core.Application.IdentityList.ClearExpiredRecords;
using Aras.Server.Core.Application.IdentityList.Configuration;
using Aras.Server.Core.Application.IdentityList.Get;
using Aras.Server.Core.Application.IdentityList.Id.ConvertListToValid;
using Aras.Server.Core.Application.IdentityList.Id.Generate;
using Aras.Server.Core.Application.IdentityList.InfoCacheable.Generate;
using Aras.Server.Core.Application.IdentityList.InfoCacheable.Get;
using Aras.Server.Core.Application.IdentityList.LastActivityTime.IsNowTimeToUpdate;
using Aras.Server.Core.Application.IdentityList.LastActivityTime.Refresh;
using Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate;
using Aras.Server.Core.Application.IdentityList.Process;
using Aras.Server.Security;
using Autofac;

namespace Aras.Server.Core.Application.IdentityList
{
    /// <summary>
    /// Extension methods for Autofac
    /// </summary>
    internal static class ContainerBuilderExtensions
    {
        /// <summary>
        /// The registrations apply only to a container built from this builder after the call.
        /// </summary>
        public static void RegisterIdentityListDependencies(this ContainerBuilder containerBuilder)
        {
            // Per lifetime scope: every resolution inside one scope gets the same configuration
            // query object, so any state it keeps lasts as long as that scope.
            containerBuilder.RegisterType<GetConfigurationQuery>().AsSelf().InstancePerLifetimeScope();

            // Per dependency: each consumer gets its own command instance, and no state is shared
            // between callers. The registrations below follow the same rule.
            containerBuilder.RegisterType<CreateIfNotExists.Command>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<Get.Query>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<Get.Validate>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<LastActivityTime.Refresh.Command>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<LastActivityTime.Refresh.Validate>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<LastActivityTime.IsNowTimeToUpdate.Query>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<LastActivityTime.TryUpdate.Command>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<ClearExpiredRecords.DatabaseCommand>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<ClearExpiredRecords.Command>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<ClearExpired.Command>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<ClearExpired.ClearExpiredCache>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<InfoCacheable.Generate.Query>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<InfoCacheable.Get.Query>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<Id.ConvertListToValid.Query>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<Id.ConvertListToValid.Validate>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<Process.Query>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<Id.Generate.Query>().AsSelf().InstancePerDependency();

            containerBuilder.RegisterType<Id.Generate.Validate>().AsSelf().InstancePerDependency();

            // Scoped and resolvable by its concrete type; this registration keeps its own instance
            // per scope.
            containerBuilder.RegisterType<IdentityListDbContainer>().AsSelf().InstancePerLifetimeScope();

            // Security
            containerBuilder.RegisterType<IdentitiesContainerFactory>().As<IIdentitiesContainerFactory>().InstancePerLifetimeScope();
            // Both As calls belong to this one registration, so inside a scope
            // IIdentityListDbContainer and IGetIdentityListDb resolve to the same object.
            containerBuilder.RegisterType<IdentityListDbContainer>().As<IIdentityListDbContainer>().As<IGetIdentityListDb>().InstancePerLifetimeScope();
        }
    }
}
