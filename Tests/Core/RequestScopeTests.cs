using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DependencyInjection;
using Aras.Server.CustomizationsFramework.Autofac;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Xunit;

namespace Aras.Tests.Core;

[Collection("Server configuration file")]
public class RequestScopeTests
{
    [Fact]
    public void ARequestScopeOfTheProjectsRegistrationsResolvesItsCallContext()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpContextAccessor();
        services.AddHttpClient();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        services.AddSingleton<IHostEnvironment>(new HostingEnvironment { ContentRootPath = AppContext.BaseDirectory });
        services.AddInnovatorCoreServices();
        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.RegisterModule(new ArasServerCoreModule(new CustomizationResolver(Array.Empty<System.Reflection.Assembly>())));
        using var container = builder.Build();
        using var scope = container.BeginLifetimeScope();

        var callContext = scope.Resolve<ICallContextInternal>();

        Assert.NotNull(callContext.MethodEvaluator);
        Assert.NotNull(callContext.EnvironmentAttributeModule);
        Assert.Same(callContext.Guid, scope.Resolve<IGuidModule>());
    }
}
