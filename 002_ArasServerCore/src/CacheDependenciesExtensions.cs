namespace Aras.Server.Core
{
    using System;
    using System.Reflection;
    using Autofac;
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>
    /// Feeds the dependency links found by attribute scanning into either an Autofac builder or a
    /// service collection.
    /// </summary>
    public static class CacheDependenciesExtensions
    {
        /// <summary>
        /// Scans the assembly for types classes with <see cref="CacheDependencyAttribute"/> attribute , creates instances of <see cref="ICacheableDependency"/> and registers them for life-time scope.
        /// </summary>
        /// <param name="builder">
        /// The container builder to use for registration.
        /// </param>
        /// <param name="assembly">
        /// The assembly to search.
        /// </param>
        internal static void RegisterCacheDependencies(this ContainerBuilder builder, Assembly assembly)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }


            // Resolve runs once, here, so a faulty attribute throws
            // WrongCacheRegistrationException during registration rather than at resolve time.
            foreach (var dependency in CacheDependenciesResolver.Resolve(assembly))
            {
                // Each registration returns the same prebuilt instance, so every lifetime scope
                // shares it despite InstancePerLifetimeScope.
                builder.Register(context => dependency).As<ICacheableDependency>().InstancePerLifetimeScope();
            }
        }

        /// <summary>
        /// Scans the assembly for types classes with <see cref="CacheDependencyAttribute"/> attribute , creates instances of <see cref="ICacheableDependency"/> and registers them as scoped.
        /// This method adds new service registrations to the scoped services collection.
        /// This is necessary when hosted on both .Net and .Net Framework
        /// </summary>
        /// <param name="serviceCollection">
        /// The container builder to use for registration.
        /// </param>
        /// <param name="assembly">
        /// The assembly to search.
        /// </param>
        public static void RegisterAdditionalCacheDependencies(this IServiceCollection serviceCollection, Assembly assembly)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }

            foreach (var dependency in CacheDependenciesResolver.Resolve(assembly))
            {
                // Registers each link as ICacheableDependency, the type the factory returns;
                // scoped lifetime still hands out the one captured instance.
                serviceCollection.AddScoped(obj => dependency);
            }
        }
    }
}
