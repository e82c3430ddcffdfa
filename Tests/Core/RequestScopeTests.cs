using Aras.IOM;
using Aras.Server.Core;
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
    /// <summary>
    /// The container as Program.cs builds it: the core services and the core module.
    /// </summary>
    internal static IContainer BuildContainer()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpContextAccessor();
        services.AddHttpClient();
        services.AddMemoryCache();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        services.AddSingleton<IHostEnvironment>(new HostingEnvironment { ContentRootPath = AppContext.BaseDirectory });
        services.AddInnovatorCoreServices();
        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.RegisterModule(new ArasServerCoreModule(new CustomizationResolver(Array.Empty<System.Reflection.Assembly>())));
        return builder.Build();
    }

    [Fact]
    public void ARequestScopeOfTheProjectsRegistrationsResolvesItsCallContext()
    {
        using var container = BuildContainer();
        using var scope = container.BeginLifetimeScope();

        var callContext = scope.Resolve<ICallContextInternal>();

        Assert.NotNull(callContext.MethodEvaluator);
        Assert.NotNull(callContext.EnvironmentAttributeModule);
        Assert.Same(callContext.Guid, scope.Resolve<IGuidModule>());
    }

    [Fact]
    public void AnItemAppliedThroughTheServersOwnConnectionReachesItsHandlerBehindTheLicenceCheck()
    {
        using var container = BuildContainer();
        using var scope = container.BeginLifetimeScope();
        var innovator = new Innovator(scope.Resolve<IServerConnection>());

        // The update notice is served only under a valid licence; the configuration holds no key.
        var refused = Assert.Throws<ServerConfigException>(() => innovator.newItem("Message", "GetUpdateInfo").apply());

        Assert.Contains("lic_key", refused.Message);
    }
}
