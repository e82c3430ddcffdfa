/*
 * An Autofac module that registers the public API classes so the container can build them. Every
 * registration is InstancePerLifetimeScope, so one instance is shared within each scope and a new
 * one is made per scope. Most types are registered only as their own class, and a constructor
 * finder lets Autofac use their internal constructors. A few differ: some are exposed through an
 * interface, and Startup is built by a delegate. Load runs when the module is added to a
 * ContainerBuilder.
 */
using Aras.IOME;
using Aras.Server.Core.Abstractions;
using Autofac;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
    internal sealed class PublicApiModule : Module
    {
        /// <inheritdoc />
        protected override void Load(ContainerBuilder builder)
        {
            // Registrations like this one use FindConstructorsWith over non-public instance
            // constructors because these classes declare internal constructors; Autofac's default
            // finder looks only at public ones and could not resolve them.
            builder.RegisterType<AddItemProxy>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<ApplyItemProxy>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            // CachePublicApi is registered only as ICachePublicAPI with the default constructor
            // finder, so it resolves through the interface and not as its own class.
            builder.RegisterType<CachePublicApi>().As<ICachePublicAPI>().InstancePerLifetimeScope();

            // Registered both as itself and as IConfiguratorServices; within one lifetime scope,
            // both resolve to the same instance.
            builder.RegisterType<ConfiguratorServices>().AsSelf().As<IConfiguratorServices>().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<DB>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<Email>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<ErrorLookup>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<ExportImport>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            // Evaluator is exposed only through IEvaluator, not as its own class.
            builder.RegisterType<Evaluator>().As<IEvaluator>().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<GetItemProxy>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<GetItemGrid>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();
            
            builder.RegisterType<GuidModule>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<ItemMethods>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<Lifecycle>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            // Permissions is registered AsSelf only, so these registrations do not make it
            // resolvable as IPermissions.
            builder.RegisterType<Permissions>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<PropertyValidator>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<ServerEnvironment>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            // Startup is built by a delegate that passes an ILogger<CallContext>, so its entries
            // are logged under the CallContext category.
            builder.Register(c => new Startup(c.Resolve<ILogger<CallContext>>())).AsSelf().InstancePerLifetimeScope();

            builder.RegisterType<SystemEventLogger>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<Tasks>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<Transaction>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<Transformation>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<UpdateItemProxy>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<Utilities>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<Variables>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<Workflow>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            builder.RegisterType<XmlProxy>().AsSelf().FindConstructorsWith(type => type.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)).InstancePerLifetimeScope();

            // The logger factory is left with the default, public-constructor finder.
            builder.RegisterType<ArasLoggerFactory>().AsSelf().InstancePerLifetimeScope();
        }

    }
}
