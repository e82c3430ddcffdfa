/*
 * Registers the cache services with Autofac for one assembly. It first delegates to
 * RegisterCacheDependencies, then maps each concrete cache class to its interface with one
 * instance per lifetime scope.
 */
namespace Aras.Server.Core.DependencyInjection.Cache
{
	using System.Reflection;
	using Autofac;

	/// <summary>
	/// Cache-related extensions for <see cref="ContainerBuilder" />.
	/// </summary>
	internal static class ContainerBuilderExtensions
	{
		/// <summary>
		/// Must be called while the builder is still being configured, before Build. Each call adds
		/// the whole set of registrations again.
		/// </summary>
		public static void RegisterInnovatorCaches(this ContainerBuilder builder, Assembly assembly)
		{
			// Runs before the explicit registrations below. Autofac resolves an interface to its
			// last registration, so these override any mapping it makes for the same interfaces.
			builder.RegisterCacheDependencies(assembly);
			// InstancePerLifetimeScope gives every component resolved within one scope the same
			// cache object, and each nested scope gets its own.
			builder.RegisterType<CacheStorage>().As<Aras.Common.IStorage>().InstancePerLifetimeScope();
			builder.RegisterType<CachePermissions>().As<ICachePermissions>().InstancePerLifetimeScope();
			builder.RegisterType<CachePreference>().As<ICachePreference>().InstancePerLifetimeScope();
			builder.RegisterType<CacheFileRepresentations>().As<ICacheFileRepresentations>().InstancePerLifetimeScope();
			builder.RegisterType<CacheSystemEvent>().As<ICacheSystemEvent>().InstancePerLifetimeScope();
			builder.RegisterType<CacheIdentity>().As<ICacheIdentity>().InstancePerLifetimeScope();
			builder.RegisterType<CacheList>().As<ICacheList>().InstancePerLifetimeScope();
			builder.RegisterType<CacheInnovatorUser>().As<ICacheInnovatorUser>().InstancePerLifetimeScope();
			builder.RegisterType<CacheRevisions>().As<ICacheRevisions>().InstancePerLifetimeScope();
			builder.RegisterType<CacheHistory>().As<ICacheHistory>().InstancePerLifetimeScope();
			builder.RegisterType<CacheServerEvents>().As<ICacheServerEvents>().InstancePerLifetimeScope();
			builder.RegisterType<CacheSequence>().As<ICacheSequence>().InstancePerLifetimeScope();
			builder.RegisterType<CacheI18NHelper>().As<ICacheI18NHelper>().InstancePerLifetimeScope();
			builder.RegisterType<CacheProperties>().As<ICacheProperties>().InstancePerLifetimeScope();
			builder.RegisterType<CacheInnovatorVariables>().As<ICacheInnovatorVariables>().InstancePerLifetimeScope();
			builder.RegisterType<CacheTeam>().As<ICacheTeam>().InstancePerLifetimeScope();
			builder.RegisterType<CacheArasSessionManager>().As<ICacheArasSessionManager>().InstancePerLifetimeScope();
			builder.RegisterType<CacheTokenProtectedFunctions>().As<ICacheTokenProtectedFunctions>().InstancePerLifetimeScope();
			builder.RegisterType<CacheWhereUsedAsDataSource>().As<ICacheWhereUsedAsDataSource>().InstancePerLifetimeScope();
			builder.RegisterType<CacheXProperties>().As<ICacheXProperties>().InstancePerLifetimeScope();
			builder.RegisterType<CachePackageElementType>().As<ICachePackageElementType>().InstancePerLifetimeScope();
			builder.RegisterType<CacheFeatureLicense>().As<ICacheFeatureLicense>().InstancePerLifetimeScope();
		}
	}
}
