/*
 * Runs configurator server methods through the real dependency container and checks the XML they
 * write into the response. Run puts host basics and the core services into a service collection
 * and copies them into an Autofac builder. It then registers the core module and, when a scope is
 * given, a resolver that hands that scope back in place of a database read. Finally it resolves
 * the method by its type name and calls Main with the request and an empty SOAP envelope.
 * Expression parses XML into an expression tree, used here to build rules for a scope written in
 * code.
 */
using System.Xml;
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Configurator;
using Aras.Server.Core.DependencyInjection;
using Aras.Server.CustomizationsFramework.Autofac;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Xunit;

namespace Aras.Tests.Configurator;

public class ConfiguratorMethodTests
{
    /// <summary>
    /// Gives the scope that the database would give for the request's targetScope.
    /// </summary>
    private sealed class GivenScope(Scope scope) : IScopeResolverModule
    {
        /// <summary>
        /// Ignores the item and returns the scope fixed at construction.
        /// </summary>
        public Scope BuildScope(Item item) => scope;
    }

    private static XmlDocument Run(string methodTypeName, string request, Scope? scope = null)
    {
        // What the host gives; the rest are the project's own registrations.
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpContextAccessor();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        // The content root points at the test output folder, so anything read relative to it is
        // found there.
        services.AddSingleton<IHostEnvironment>(new HostingEnvironment { ContentRootPath = AppContext.BaseDirectory });
        services.AddInnovatorCoreServices();
        var builder = new ContainerBuilder();
        // Populate copies the Microsoft registrations into Autofac before the core module adds its
        // own.
        builder.Populate(services);
        // An empty assembly list gives the customization resolver no extra assemblies to look in.
        builder.RegisterModule(new ArasServerCoreModule(new CustomizationResolver(Array.Empty<System.Reflection.Assembly>())));
        if (scope != null)
        {
            // Registered after the module, so by Autofac's last-registration-wins rule this
            // resolver is the one resolved.
            builder.RegisterInstance<IScopeResolverModule>(new GivenScope(scope));
        }

        // The container and the lifetime scope are disposed when Run returns. By then Main has
        // already filled the output document.
        using var container = builder.Build();
        using var lifetimeScope = container.BeginLifetimeScope();
        var method = lifetimeScope.Resolve<IInternalMethodsFactory>().GetMethodByTypeName(methodTypeName);
        var inDom = new XmlDocument();
        inDom.LoadXml(request);
        var outDom = new XmlDocument();
        // The method writes into the Result element of this envelope, which is why the tests query
        // //Result.
        outDom.LoadXml("<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body><Result/></SOAP-ENV:Body></SOAP-ENV:Envelope>");
        method.Main(inDom, outDom, null);
        return outDom;
    }

    private static ExpressionBase Expression(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        return ExpressionConverter.Instance.FromXml(doc.DocumentElement);
    }

    [Fact]
    public void AConditionThatNeverHoldsHasAllItsTermsUseless()
    {
        // Escaping turns the condition markup into plain text, so it reaches the method as the
        // condition element's text rather than as child nodes.
        var condition = System.Security.SecurityElement.Escape(
            "<expression><AND>" +
            "<EQ><variable id='Color'/><named-constant id='Red'/></EQ>" +
            "<NOT><EQ><variable id='Color'/><named-constant id='Red'/></EQ></NOT>" +
            "</AND></expression>");

        // An AND of a term with its own negation can never hold, so Color=Red is expected among
        // the useless terms.
        XmlDocument outDom = Run(
            "Aras.Server.Core.Configurator.CfgGetUselessTerms",
            $"<Item type='Method' action='cfg_GetUselessTerms'><condition>{condition}</condition></Item>");

        var useless = outDom.SelectSingleNode("//Result/variable[@id='Color']/named-constant[@id='Red']");
        Assert.NotNull(useless);
    }

    [Fact]
    public void ATermThatTheConditionDoesNotDependOnIsUselessThoughEveryOtherTermIsNeeded()
    {
        // Holds when there is neither a diesel motor nor a large tank, or for red with both,
        // whatever the size: only the size term is useless.
        const string redWithSizeDieselLarge = "<EQ><variable id='Color'/><named-constant id='Red'/></EQ>{0}" +
            "<EQ><variable id='Motor'/><named-constant id='Diesel'/></EQ>" +
            "<EQ><variable id='Tank'/><named-constant id='Large'/></EQ>";
        // string.Format inserts either the size term or its negation into the shared red, diesel
        // and large conjunction. The result is two branches that differ only on size and so cancel
        // it out.
        var condition = System.Security.SecurityElement.Escape(
            "<expression><OR>" +
            "<AND><NOT><EQ><variable id='Motor'/><named-constant id='Diesel'/></EQ></NOT>" +
            "<NOT><EQ><variable id='Tank'/><named-constant id='Large'/></EQ></NOT></AND>" +
            "<AND>" + string.Format(redWithSizeDieselLarge, "<EQ><variable id='Size'/><named-constant id='L'/></EQ>") + "</AND>" +
            "<AND>" + string.Format(redWithSizeDieselLarge, "<NOT><EQ><variable id='Size'/><named-constant id='L'/></EQ></NOT>") + "</AND>" +
            "</OR></expression>");

        XmlDocument outDom = Run(
            "Aras.Server.Core.Configurator.CfgGetUselessTerms",
            $"<Item type='Method' action='cfg_GetUselessTerms'><condition>{condition}</condition></Item>");

        // Each reported variable becomes id=value. The exact array comparison means no term other
        // than Size=L may be reported.
        var useless = outDom.SelectNodes("//Result/variable")!.Cast<XmlElement>()
            .Select(v => v.GetAttribute("id") + "=" + v.SelectSingleNode("named-constant/@id")!.Value)
            .ToArray();
        Assert.Equal(new[] { "Size=L" }, useless);
    }

    [Fact]
    public void AValueThatTwoVariablesOfOneListCannotTakeIsReportedForBoth()
    {
        // One value list, holding S and L, is shared by both variables.
        var sizes = new Aras.Server.Core.Configurator.Enum(DataType.String);
        sizes.AddNamedConstant("S", "S", "S");
        sizes.AddNamedConstant("L", "L", "L");
        var scope = new Scope { Id = "S1", Name = "Shirts" };
        scope.VariableList.Add(new Variable(DataType.String) { Id = "Body", Name = "Body", Enum = sizes });
        scope.VariableList.Add(new Variable(DataType.String) { Id = "Sleeve", Name = "Sleeve", Enum = sizes });
        // The rule forces both Body and Sleeve to L, so S can never be reached by either variable.
        scope.RuleList.Add(new Rule
        {
            Id = "R1",
            Definition = Expression(
                "<expression><AND>" +
                "<EQ><variable id='Body'/><named-constant id='L'/></EQ>" +
                "<EQ><variable id='Sleeve'/><named-constant id='L'/></EQ>" +
                "</AND></expression>"),
        });

        // The request names scope S1, but GivenScope returns the scope built above whatever id it
        // is given.
        XmlDocument outDom = Run(
            "Aras.Server.Core.Configurator.CfgValidateScope",
            "<Item type='Method' action='cfg_ValidateScope'><targetScope><Item type='cs_Scope' id='S1'/></targetScope></Item>",
            scope);

        // Each EQ in the output is read as variable=value and then sorted, because the order the
        // method writes them in is not part of the check.
        var unavailable = outDom.SelectNodes("//EQ")!.Cast<XmlElement>()
            .Select(eq => eq.SelectSingleNode("variable/@id")!.Value + "=" + eq.SelectSingleNode("named-constant/@id")!.Value)
            .OrderBy(text => text)
            .ToArray();
        Assert.Equal(new[] { "Body=S", "Sleeve=S" }, unavailable);
    }
}
