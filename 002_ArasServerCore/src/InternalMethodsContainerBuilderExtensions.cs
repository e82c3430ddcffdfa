using System;
using System.Linq;
using Autofac;

namespace Aras.Server.Core
{
    internal static class InternalMethodsContainerBuilderExtensions
    {
        /// <summary>
        /// Registers every internal method class of this assembly by its own type, one instance
        /// per lifetime scope, and the map that finds a class by its full name.
        /// </summary>
        internal static void RegisterInternalMethods(this ContainerBuilder builder)
        {
            Type[] internalMethodTypes = typeof(IInternalMethod).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && typeof(IInternalMethod).IsAssignableFrom(t))
                .ToArray();

            foreach (Type internalMethodType in internalMethodTypes)
            {
                builder.RegisterType(internalMethodType)
                    .AsSelf()
                    .InstancePerLifetimeScope();
            }

            builder.RegisterInstance(new InternalMethodMap(internalMethodTypes))
                .As<IInternalMethodMap>();
        }
    }
}
