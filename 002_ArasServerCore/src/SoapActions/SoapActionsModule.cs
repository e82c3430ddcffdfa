/*
 * Autofac module that registers every attributed handler in this assembly, a single
 * SoapActionsRegistry serving as both ISoapActionsRegistry and ISoapActionNameTransformer, and
 * ApplyRegisteredSoapAction as IApplySoapAction per lifetime scope.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Reflection;
using CoreAbstractions = Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions
{
    internal sealed class SoapActionsModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterSoapActions(Assembly.GetExecutingAssembly());
            // Runs at first resolve and reads all container registrations, including handlers
            // added elsewhere; a class with two attributes has two registrations, so each of its
            // attributes is passed twice.
            builder.Register(ctx =>
                    new SoapActionsRegistry(
                        ctx.ComponentRegistry.Registrations
                            .Where(r => typeof(ISoapActionHandler).IsAssignableFrom(r.Activator.LimitType))
                            .Select(r => r.Activator.LimitType)
                            .SelectMany(t => t.GetCustomAttributes<SoapActionAttribute>()),
                        ctx.Resolve<ILoggerFactory>()))
                .As<ISoapActionsRegistry>()
                .As<ISoapActionNameTransformer>()
                .SingleInstance();

            builder.RegisterType<ApplyRegisteredSoapAction>()
                .As<CoreAbstractions.IApplySoapAction>()
                .InstancePerLifetimeScope();
        }
    }
}
