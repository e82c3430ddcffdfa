using global::Autofac;
using global::Autofac.Builder;

namespace Aras.Server.CustomizationsFramework.Autofac.DependencyInjection
{
    internal static class CustomizableTypeRegistrationExtensions
    {
        /// <summary>
        /// Registers the class the resolver chooses for TDefault (TDefault or its customization)
        /// as TService.
        /// </summary>
        public static IRegistrationBuilder<object, ConcreteReflectionActivatorData, SingleRegistrationStyle> RegisterCustomizableType<TDefault, TService>(
            this ContainerBuilder builder, ICustomizationResolver customizationResolver)
            where TDefault : TService
        {
            return builder.RegisterType(customizationResolver.Resolve(typeof(TDefault))).As<TService>();
        }
    }
}
