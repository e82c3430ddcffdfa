/*
 * Builds an Autofac container with the action-handling module and its handlers, and puts Recorder
 * proxies in place of the services those handlers call. It then sends a SOAP action name through
 * IApplySoapAction. The output document either names the service method the action reached or
 * holds a fault for an unknown action.
 */
using System.Reflection;
using System.Xml;
using Aras.Mediator.Autofac;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Autofac;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Aras.Tests.SoapActions;

public class ApplyRegisteredSoapActionTests
{
    /// <summary>
    /// Stands in for the services behind the actions (they need a database): a call leaves its
    /// method name in the last XmlDocument it gets; a string result is the text of a fault.
    /// </summary>
    public class Recorder : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            // The document written is the last one the proxy receives. The assertions show this is
            // the output document given to Apply.
            args?.OfType<XmlDocument>().LastOrDefault()?.LoadXml($"<called>{targetMethod!.Name}</called>");
            // Every string-returning call answers "not supported"; all other calls answer null.
            return targetMethod!.ReturnType == typeof(string) ? "not supported" : null;
        }
    }

    private static XmlDocument Apply(string soapAction)
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule(new ActionHandlingModule());
        builder.RegisterActionHandlers(typeof(ActionHandlingModule).Assembly);
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        builder.Register(_ => DispatchProxy.Create<IPermissions, Recorder>());
        builder.Register(_ => DispatchProxy.Create<IErrorLookup, Recorder>());
        builder.Register(_ => DispatchProxy.Create<ISoapGuid, Recorder>());
        builder.Register(_ => DispatchProxy.Create<IGetItemGrid, Recorder>());
        // Container and scope are disposed when Apply returns, after the output document has been
        // filled.
        using var container = builder.Build();
        using var scope = container.BeginLifetimeScope();
        var outDom = new XmlDocument();
        scope.Resolve<IApplySoapAction>().Apply(soapAction, new XmlDocument(), outDom, true);
        return outDom;
    }

    [Fact]
    public void RecordActionAndHandlerClassActionAreBothDispatchedByName()
    {
        // Action names match without regard to case. GenerateNewGUID reaches GenerateNewGuid, and
        // the all-lowercase name reaches GenerateParametersGrid.
        Assert.Equal("<called>GenerateNewGuid</called>", Apply("GenerateNewGUID").OuterXml);
        Assert.Equal("<called>GenerateParametersGrid</called>", Apply("generateparametersgrid").OuterXml);
    }

    [Fact]
    public void UnknownActionGetsAFault()
    {
        XmlDocument outDom = Apply("NoSuchAction");

        Assert.True(Soap.HasAnyFault(outDom));
        // The fault text is the string the Recorder returned from a string-returning call.
        Assert.Equal("not supported", Soap.GetFaultString(outDom));
    }
}
