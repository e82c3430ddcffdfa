using System;
using System.Linq;
using System.Reflection;
using Autofac;

namespace Aras.Mediator.Autofac
{
    public static class ContainerBuilderExtensions
    {
        /// <summary>
        /// Registers every concrete class of the assembly that implements IActionHandler&lt;TAction&gt;
        /// or IActionHandler&lt;TAction, TResult&gt; as those interfaces, with the lifetime its
        /// ActionHandlerLifetimeAttribute names (a new instance per action when it has none), and
        /// registers the processor that routes actions to them, once per container.
        /// </summary>
        public static void RegisterActionHandlers(this ContainerBuilder builder, Assembly assembly)
        {
            foreach (Type handlerType in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition))
            {
                Type[] services = handlerType.GetInterfaces().Where(IsActionHandlerInterface).ToArray();
                if (services.Length == 0)
                {
                    continue;
                }

                var registration = builder.RegisterType(handlerType).As(services);
                var lifetime = handlerType.GetCustomAttribute<ActionHandlerLifetimeAttribute>()?.Lifetime
                    ?? ActionHandlerLifetime.InstancePerDependency;
                if (lifetime == ActionHandlerLifetime.InstancePerLifetimeScope)
                {
                    registration.InstancePerLifetimeScope();
                }
                else
                {
                    registration.InstancePerDependency();
                }
            }

            builder.RegisterType<AutofacActionProcessor>()
                .As<IActionProcessor>()
                .InstancePerLifetimeScope()
                .IfNotRegistered(typeof(IActionProcessor));
        }

        private static bool IsActionHandlerInterface(Type type)
        {
            if (!type.IsGenericType)
            {
                return false;
            }

            Type definition = type.GetGenericTypeDefinition();
            return definition == typeof(IActionHandler<>) || definition == typeof(IActionHandler<,>);
        }
    }
}
