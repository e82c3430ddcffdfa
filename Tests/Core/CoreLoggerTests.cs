/*
 * Checks two file-writing services resolved from a request scope: the core logger and the message
 * writer. The core logger writes named log files into the temp folder set in the server
 * configuration file. The message writer appends a message to a given path. The first test
 * rewrites that shared configuration file, so the class sits in the collection named for it, and
 * xUnit does not run it in parallel with other classes of that collection.
 */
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
public class CoreLoggerTests
{
    /// <summary>
    /// Takes the content root as a parameter so each test can point the host environment at its own
    /// temp folder.
    /// </summary>
    private static IContainer BuildContainer(string contentRoot)
    {
        // What the host gives; the rest are the project's own registrations.
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpContextAccessor();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        services.AddSingleton<IHostEnvironment>(new HostingEnvironment { ContentRootPath = contentRoot });
        services.AddInnovatorCoreServices();
        var builder = new ContainerBuilder();
        builder.Populate(services);
        builder.RegisterModule(new ArasServerCoreModule(new CustomizationResolver(Array.Empty<System.Reflection.Assembly>())));
        return builder.Build();
    }

    [Fact]
    public void CoreLoggerOfARequestScopeWritesLogLinesIntoTheConfiguredTempFolder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var configFile = Path.Combine(AppContext.BaseDirectory, "InnovatorServerConfig.xml");
        // The configuration file next to the test binaries is saved first and then replaced with
        // one holding only temp_folder. The finally block writes the saved text back, so a failing
        // assert cannot leave other tests reading this folder.
        var shippedConfig = File.ReadAllText(configFile);
        File.WriteAllText(configFile, $"<Innovator><operating_parameter key=\"temp_folder\" value=\"{folder}\"/></Innovator>");
        try
        {
            using var container = BuildContainer(folder);
            using var scope = container.BeginLifetimeScope();

            var logger = scope.Resolve<ICoreLogger>();
            logger.WriteLog("trace", "first line");
            logger.WriteLog("trace", "second line");

            var text = File.ReadAllText(Path.Combine(folder, "trace.log"));
            Assert.Contains("first line", text);
            // Comparing positions shows the second call appended after the first instead of
            // overwriting the file.
            Assert.True(text.IndexOf("first line") < text.IndexOf("second line"));
            // A log name that climbs out of the folder with .. is refused with ArgumentException
            // rather than written outside it.
            Assert.Throws<ArgumentException>(() => logger.WriteLog("../outside", "x"));
        }
        finally
        {
            File.WriteAllText(configFile, shippedConfig);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void AMessageLoggedToAFileIsInTheFileOnceLogReturns()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using var container = BuildContainer(folder);
            using var scope = container.BeginLifetimeScope();

            var file = Path.Combine(folder, "messages.log");
            scope.Resolve<ICoreMessageWriter>().Log(file, "first message");

            // FileShare.ReadWrite lets the reader open the file even if the writer still holds it
            // open, so the check is on the content alone.
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            Assert.Equal("first message" + Environment.NewLine, reader.ReadToEnd());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
