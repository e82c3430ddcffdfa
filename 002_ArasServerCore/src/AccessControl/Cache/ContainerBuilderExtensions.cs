/*
 * Registers the access control cache types with Autofac. Every type except DisabledCache is per
 * lifetime scope, so within one scope AccessControlCache, EnabledCache, Key and
 * CacheItemPolicyCore all receive the same AccessControlCacheSettings instance.
 */
using Autofac;

namespace Aras.Server.Core.AccessControl.Cache
{
    internal static class ContainerBuilderExtensions
    {
        internal static void RegisterAccessControlCacheDependencies(
            this ContainerBuilder containerBuilder
        )
        {
            containerBuilder
                .RegisterType<AccessControlCache>()
                .As<IAccessControlCache>()
                .InstancePerLifetimeScope();

            // One settings instance per scope: assigning CacheSettings in one scope does not
            // change what another scope sees.
            containerBuilder
                .RegisterType<AccessControlCacheSettings>()
                .AsSelf()
                .InstancePerLifetimeScope();


            containerBuilder.RegisterType<EnabledCache>()
                .AsSelf()
                .InstancePerLifetimeScope();

            // DisabledCache has no fields, so one instance serves the whole container.
            containerBuilder.RegisterType<DisabledCache>()
                .AsSelf()
                .SingleInstance();

            containerBuilder.RegisterType<Key>()
                .AsSelf()
                .InstancePerLifetimeScope();

            containerBuilder.RegisterType<CacheItemPolicyCore>()
                .AsSelf()
                .InstancePerLifetimeScope();
        }
    }
}
