using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Licensing;
using Aras.Tests.Core;
using Autofac;
using Xunit;
using static Aras.Tests.QueryBuilder.MacConditionSqlTests;

namespace Aras.Tests.SoapActions;

[Collection("Server configuration file")]
public class ReplicationSoapActionsTests
{
    private static XmlDocument Envelope(string body)
    {
        var dom = new XmlDocument();
        dom.LoadXml("<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body>" + body + "</SOAP-ENV:Body></SOAP-ENV:Envelope>");
        return dom;
    }

    [Fact]
    public void TheQueuePassAndTheVaultsResultReachTheirHandlersThroughTheDispatcher()
    {
        // The licence manager refuses every feature and keeps the names asked for; the messages of
        // faults, read from the database, are their names.
        var featuresAsked = new List<string>();
        var licenseManager = Fake.Of<ILicenseManager>((m, a) =>
        {
            featuresAsked.Add((string)a![0]!);
            throw new UnauthorizedAccessException("refused");
        });
        using var container = RequestScopeTests.BuildContainer(builder =>
        {
            builder.RegisterInstance(Errors).As<IErrorLookup>();
            builder.RegisterInstance(licenseManager).As<ILicenseManager>();
        });
        using var scope = container.BeginLifetimeScope();
        var soap = scope.Resolve<IApplySoapAction>();

        Assert.Throws<UnauthorizedAccessException>(() => soap.Apply("ProcessReplicationQueue",
            Envelope("<ProcessReplicationQueue><max_batch>5</max_batch></ProcessReplicationQueue>"), new XmlDocument(), true));
        var resultAnswer = new XmlDocument();
        soap.Apply("ReplicationExecutionResult",
            Envelope("<Item type='ReplicationTxn' id='T1'><replication_status>Completed</replication_status></Item>"), resultAnswer, true);

        // The queue pass asks for the replication licence first; the vault's result is refused
        // while no pass has found it.
        Assert.Equal(new[] { "Aras.VaultReplication" }, featuresAsked);
        Assert.Equal("NoValidSubscription", Soap.GetFaultString(resultAnswer));
        Assert.Contains("Aras.Server.Replication.ReplicationException", resultAnswer.OuterXml);
    }
}
