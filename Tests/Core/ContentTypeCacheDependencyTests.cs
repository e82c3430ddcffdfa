/*
 * Builds a dependency container the way the server does, from the host's basic services plus the
 * core services and the core module. It then asks the resolved ICacheDependencies which cacheable
 * types depend on the cmf_ContentType item type. The test passes only if both the single content
 * type and the content type list are among them.
 */
using Aras.Server.Core;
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

public class ContentTypeCacheDependencyTests
{
    [Fact]
    public void AChangedContentTypeClearsTheCachedContentTypeAndTheContentTypeList()
    {
        // What the host gives; the rest are the project's own registrations.
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpContextAccessor();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        services.AddSingleton<IHostEnvironment>(new HostingEnvironment { ContentRootPath = AppContext.BaseDirectory });
        services.AddInnovatorCoreServices();
        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.RegisterModule(new ArasServerCoreModule(new CustomizationResolver(Array.Empty<System.Reflection.Assembly>())));
        using var container = builder.Build();

        // BaseCache.ClearCachedItem asks this with the name of the changed item's type.
        var cleared = container.Resolve<ICacheDependencies>()
            .GetICacheableList(new List<string> { "cmf_ContentType" })
            .Select(dependency => dependency.Cacheable)
            .ToList();

        // Contains rather than Equal, so other cacheables may also depend on the type without
        // failing the check.
        Assert.Contains(typeof(ContentTypeInfo), cleared);
        Assert.Contains(typeof(ContentTypeList), cleared);
    }
}
