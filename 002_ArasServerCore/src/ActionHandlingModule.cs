/*
 * Autofac module that registers every item, relationship and SOAP action found in this assembly,
 * then the factory that resolves them, the SOAP registry and the SOAP action applier.
 */
using System.Reflection;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.SoapActions;
using Autofac;

namespace Aras.Server.Core;

internal class ActionHandlingModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        Assembly assembly = GetType().Assembly;
        builder.RegisterItemActions(assembly);
        builder.RegisterSoapActions(assembly);

        builder
            .RegisterType<AutofacActionsFactory>()
            .As<IActionsFactory>()
            .InstancePerLifetimeScope();

        // A single registry instance serves both interfaces for the whole container lifetime.
        builder.RegisterType<Aras.Server.Core.SoapActions.SoapActionsRegistry>()
            .As<ISoapActionsRegistry>()
            .As<ISoapActionNameTransformer>()
            .SingleInstance();

        builder.RegisterType<ApplyRegisteredSoapAction>()
            .As<IApplySoapAction>()
            .InstancePerLifetimeScope();
    }
}
