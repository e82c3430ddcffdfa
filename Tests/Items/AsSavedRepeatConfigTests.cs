/*
 * Drives the as-saved repeat configuration strategy with a fake item getter and checks the queries
 * it sends while walking a repeated Part BOM structure. The fake records every query and answers
 * each with an empty Result, so no items come back and only the shape of the queries is checked.
 */
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Tests.QueryBuilder;
using Xunit;

namespace Aras.Tests.Items;

public class AsSavedRepeatConfigTests
{
    [Fact]
    public void TheDescendantQueryTakesEveryChildOfTheNestedRepeatSelection()
    {
        var queries = new List<XmlDocument>();
        // The lambda receives the called method and its arguments: the first argument is kept as
        // the sent query, and the second is filled with the response envelope.
        var getItem = MacConditionSqlTests.Fake.Of<IGetItem>((m, a) =>
        {
            queries.Add((XmlDocument)a![0]!);
            ((XmlDocument)a[1]!).LoadXml("<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body><Result/></SOAP-ENV:Body></SOAP-ENV:Envelope>");
            return null;
        });
        var request = new XmlDocument();
        request.LoadXml("<Item type='Part' action='GetItemRepeatConfig' id='R1' resolution='AsSaved'><Relationships>" +
            "<Item type='Part BOM' repeatProp='related_id' repeatTimes='2'><related_id><Item type='Part'>" +
            "<state>Released</state><Relationships><Item type='Part Document' action='get'/></Relationships>" +
            "</Item></related_id></Item></Relationships></Item>");

        // Only the getter, the request element, the id R1, the repeat property related_id and 2,
        // matching repeatTimes, are given; the other arguments are null.
        new AsSavedGetItemRepeatConfigStrategy(null!, getItem, null!, request.DocumentElement!, new[] { "R1" }, null!, "related_id", null!, 2)
            .GetItemsForStructure(new List<string> { "R1", "P2" });

        // Exactly two queries are expected, and the second must carry the state criterion and the
        // nested Part Document relationship from the repeated selection.
        Assert.Equal(2, queries.Count);
        Assert.Equal("Released", queries[1].SelectSingleNode("/Item/state")?.InnerText);
        Assert.NotNull(queries[1].SelectSingleNode("/Item/Relationships/Item[@type='Part Document']"));
    }
}
