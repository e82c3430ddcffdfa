using System.Xml;
using Aras.IOME;
using Aras.Server.Core;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DependencyInjection;
using Aras.Server.Core.SoapActions;
using Aras.Server.CustomizationsFramework.Autofac;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Xunit;

namespace Aras.Tests.Methods;

/// <summary>
/// Server methods compiled and run through the evaluator of the container as Program.cs builds it,
/// behind the licence check, with the Method rows given to the method cache as the database would give them.
/// </summary>
[Collection("Server configuration file")]
public class ServerMethodTests
{
    private static IContainer BuildContainer()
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

    /// <summary>
    /// A Method row as the cache reads it from the database.
    /// </summary>
    private static CacheMethodInfo GiveMethod(ILifetimeScope scope, string id, string name, string type, string code)
    {
        var row = new XmlDocument();
        row.LoadXml("<Item type='Method'><name/><method_type/><method_code/><execution_allowed_to/></Item>");
        row.DocumentElement!.SetAttribute("id", id);
        row.SelectSingleNode("//name")!.InnerText = name;
        row.SelectSingleNode("//method_type")!.InnerText = type;
        row.SelectSingleNode("//method_code")!.InnerText = code;
        row.SelectSingleNode("//execution_allowed_to")!.InnerText = SysIdentities.World;
        var method = CacheHelper.MethodInfoAsIfFromCache(row.DocumentElement);
        return scope.Resolve<ICache>().CacheDriver(CacheMethodInfo.GetKey(id), _ => method);
    }

    private static string ResultOf(XmlDocument outDom) => outDom.SelectSingleNode("//Result")!.InnerText;

    [Fact]
    public void ACSharpAndAVisualBasicMethodCompileAndRunByIdAndReturnTheirResult()
    {
        using var container = BuildContainer();
        using var scope = container.BeginLifetimeScope();
        GiveMethod(scope, "C0000000000000000000000000000001", "cs_greet", "C#", "return this.getInnovator().newResult(\"C# \" + this.getProperty(\"who\"));");
        GiveMethod(scope, "B0000000000000000000000000000001", "vb_greet", "VB", "Return Me.getInnovator().newResult(\"VB \" & Me.getProperty(\"who\"))");
        var evaluator = scope.Resolve<IMethodEvaluator>();

        var answers = new List<string>();
        foreach (var id in new[] { "C0000000000000000000000000000001", "B0000000000000000000000000000001" })
        {
            var inDom = new XmlDocument();
            inDom.LoadXml("<Item type='Method'><who>ann</who></Item>");
            var outDom = new XmlDocument();
            evaluator.ExecuteMethodById(id, inDom, outDom, EventSpecificData.NullData, null, CheckPermissionsMode.NoCheck);
            answers.Add(ResultOf(outDom));
        }

        Assert.Equal(new[] { "C# ann", "VB ann" }, answers);
    }
}
