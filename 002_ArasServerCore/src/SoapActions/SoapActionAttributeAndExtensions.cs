/*
 * Defines the SoapActionAttribute that tags handler classes with an action name, optional alias
 * and security flag, and the Autofac extensions that turn tagged ISoapActionHandler types into
 * named registrations keyed by that name, one instance per lifetime scope. RegisterSoapActions
 * scans a whole assembly and the generic overload registers one type; both end in the private
 * RegisterSoapAction.
 */
using Autofac;
using System;
using System.Linq;
using System.Reflection;

namespace Aras.Server.Core.SoapActions
{
    /// <summary>
    /// AllowMultiple lets one class carry several names; RegisterSoapAction then adds one
    /// registration per attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    internal sealed class SoapActionAttribute : Attribute
    {
        public string Name { get; }
        public string Alias { get; set; }
        public bool CheckSecurity { get; set; }

        public SoapActionAttribute(string name)
        {
            Name = name;
        }
    }

    internal static class SoapActionContainerBuilderExtensions
    {
        public static void RegisterSoapActions(this ContainerBuilder containerBuilder, Assembly assembly)
        {
            // The ISoapActionHandler interface itself passes this filter but has no attribute, so
            // it, like any untagged class, gets zero registrations.
            var soapActionsClasses = assembly.GetTypes().Where(t => typeof(ISoapActionHandler).IsAssignableFrom(t));
            foreach (var soapActionClass in soapActionsClasses)
                RegisterSoapAction(containerBuilder, soapActionClass);
        }

        public static void RegisterSoapAction<TSoapActionHandler>(this ContainerBuilder containerBuilder)
            where TSoapActionHandler : ISoapActionHandler
        {
            RegisterSoapAction(containerBuilder, typeof(TSoapActionHandler));
        }

        private static void RegisterSoapAction(ContainerBuilder containerBuilder, Type soapActionHandlerType)
        {
            var actionMetadata = soapActionHandlerType.GetCustomAttributes<SoapActionAttribute>();
            foreach (var action in actionMetadata)
            {
                containerBuilder.RegisterType(soapActionHandlerType).Named<ISoapActionHandler>(action.Name)
                    .InstancePerLifetimeScope();
            }
        }
    }
}
