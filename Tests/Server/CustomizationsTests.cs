/*
 * Registers a default class for an interface and shows that a subclass found in the given
 * assemblies is resolved in its place. With no assemblies, the default class stays registered.
 */
using Aras.Server.CustomizationsFramework.Autofac;
using Aras.Server.CustomizationsFramework.Autofac.DependencyInjection;
using Autofac;
using Xunit;

namespace Aras.Tests.Server;

public interface IGreeting { }
public class DefaultGreeting : IGreeting { }
/// <summary>
/// The same assembly holds both classes, so the resolver has to prefer the subclass over the
/// default it extends.
/// </summary>
public class CustomGreeting : DefaultGreeting { }

public class CustomizationsTests
{
    [Fact]
    public void CustomizationOfTheDefaultClassIsRegisteredInItsPlace()
    {
        var withCustomization = new ContainerBuilder();
        withCustomization.RegisterCustomizableType<DefaultGreeting, IGreeting>(new CustomizationResolver(new[] { typeof(CustomGreeting).Assembly }));
        var without = new ContainerBuilder();
        without.RegisterCustomizableType<DefaultGreeting, IGreeting>(new CustomizationResolver(Array.Empty<System.Reflection.Assembly>()));

        Assert.IsType<CustomGreeting>(withCustomization.Build().Resolve<IGreeting>());
        Assert.IsType<DefaultGreeting>(without.Build().Resolve<IGreeting>());
    }
}
