/*
 * Checks that ApplyUpdateItemValidator accepts a complete apply_update item and otherwise reports
 * the first element that is missing. The item is read from XML by the action handlers registered
 * from the validator's assembly. The error lookup fake joins its arguments with a bar, so the
 * expected error text shows the message key and the element name.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Mediator.Autofac;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Autofac;
using Xunit;
using Fake = Aras.Tests.QueryBuilder.MacConditionSqlTests.Fake;

namespace Aras.Tests.Core;

public class ApplyUpdateItemValidatorTests
{
    /// <summary>
    /// The request Item of apply_update is read by the server's own handlers; the validator then
    /// passes a complete update and names the first element that ApplyUpdate would miss.
    /// </summary>
    [Fact]
    public void AnUpdateMissingWhatItRunsWithIsRefusedNamingTheElement()
    {
        var builder = new ContainerBuilder();
        builder.RegisterActionHandlers(typeof(ApplyUpdateItemValidator).Assembly);
        using var container = builder.Build();
        using var scope = container.BeginLifetimeScope();
        // The fake ignores its first parameter and joins only the argument array.
        var validator = new ApplyUpdateItemValidator(Fake.Of<IErrorLookup>((m, a) => string.Join("|", a!)));
        (string error, string details) Validate(string itemXml)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<Item action='apply_update'>" + itemXml + "</Item>");
            return validator.Validate(scope.Resolve<IActionProcessor>().Process(new GetApplyUpdateItemFromXmlNode(doc.DocumentElement!)));
        }
        const string update = "<Update><Type>C#</Type><Body>return this;</Body><Data/></Update>";

        // A complete item gives a null error and null details.
        Assert.Equal((null, null), Validate("<Number>U1</Number><Name>Fix</Name>" + update));
        // Each later case drops one element. The details give its path under Item, and a Data
        // element missing inside Update is reported as Update/Data.
        Assert.Equal(("ApplyUpdate_ElementNotSpecified|Number", "Item/Number"), Validate("<Name>Fix</Name>" + update));
        Assert.Equal(("ApplyUpdate_ElementNotSpecified|Update", "Item/Update"), Validate("<Number>U1</Number><Name>Fix</Name>"));
        Assert.Equal(("ApplyUpdate_ElementNotSpecified|Update/Data", "Item/Update/Data"),
            Validate("<Number>U1</Number><Name>Fix</Name>" + update.Replace("<Data/>", "")));
    }
}
