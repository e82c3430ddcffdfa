/*
 * Registers one ICacheableDependency for each CacheDependencyAttribute found on the types of an
 * assembly. It can register them into an Autofac ContainerBuilder or into a Microsoft service
 * collection. Both paths enumerate CacheDependenciesResolver.Resolve right away, so a bad
 * declaration throws WrongCacheRegistrationException during registration.
 */
using System;
using System.Reflection;
using Autofac;
using Microsoft.Extensions.DependencyInjection;

namespace Aras.Server.Core
{
    public static class CacheDependenciesExtensions
    {
        internal static void RegisterCacheDependencies(this ContainerBuilder builder, Assembly assembly)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }

            foreach (var dependency in CacheDependenciesResolver.Resolve(assembly))
            {
                // The lambda returns the instance already built in this iteration. Every lifetime
                // scope therefore receives that same object, even though the lifetime is per
                // scope.
                builder.Register(context => dependency)
                    .As<ICacheableDependency>()
                    .InstancePerLifetimeScope();
            }
        }

        public static void RegisterAdditionalCacheDependencies(this IServiceCollection serviceCollection, Assembly assembly)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }

            foreach (var dependency in CacheDependenciesResolver.Resolve(assembly))
            {
                // The service type is inferred from the lambda as ICacheableDependency. Each scope
                // gets the prebuilt instance.
                serviceCollection.AddScoped(_ => dependency);
            }
        }
    }
}
