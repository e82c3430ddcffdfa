/*
 * Checks what the conversion manager sends to the server when it creates a conversion task.
 * AddingConnection stores the request document and echoes its Item back under Result with a fixed
 * id, which is the id the manager is expected to return. One test builds a task from a rule item
 * with two event templates, plus a callback that edits the task before it is sent. The other test
 * passes a raw CreateConversionTask request to ProcessRequest.
 */
using System.Linq;
using System.Xml;
using Aras.ConversionFramework.Management;
using Aras.ConversionFramework.Models;
using Aras.IOM;
using Xunit;

namespace Aras.Tests.Conversion;

public class ConversionManagerTests
{
    /// <summary>
    /// Answers like the server: the request's Item comes back under Result with an id.
    /// </summary>
    private sealed class AddingConnection : ServerConnectionBase
    {
        public XmlDocument Request;

        public override void CallAction(string actionName, XmlDocument inDom, XmlDocument outDom)
        {
            // Kept so the test can inspect the request after the call returns. Each later call
            // overwrites it.
            Request = inDom;
            // A deep clone, so setting the id does not change the stored request.
            var item = (XmlElement)inDom.DocumentElement.CloneNode(true);
            item.SetAttribute("id", "TASK0000000000000000000000000001");
            outDom.LoadXml("<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body><Result>"
                + item.OuterXml + "</Result></SOAP-ENV:Body></SOAP-ENV:Envelope>");
        }

        public override string getUserID() => "USER1";
        public override string GetDatabaseName() => "db";
        /// <summary>
        /// Returns the caller's default for every parameter name.
        /// </summary>
        public override object GetOperatingParameter(string name, object defaultvalue) => defaultvalue;
        public override string GetValidateUserXmlResult() => string.Empty;
    }

    [Fact]
    public void NewTaskFollowsTheRuleAndGetsItsHandlersFromTheRuleTemplates()
    {
        var connection = new AddingConnection();
        Item ruleItem = new Innovator(connection).newItem();
        // InternalMethod has no user data and CompleteEvent has OnDone. This lets the test tell
        // values copied from a template apart from values set in the callback.
        ruleItem.loadAML("<Item type='ConversionRule' id='RULE1'><Relationships>"
            + "<Item type='ConversionRuleEventTemplate'><event_type>InternalMethod</event_type></Item>"
            + "<Item type='ConversionRuleEventTemplate'><event_type>CompleteEvent</event_type><user_data>OnDone</user_data></Item>"
            + "</Relationships></Item>");

        string taskId = new InnovatorConversionManager(connection).CreateConversionTask(new ConversionRule { Item = ruleItem }, task =>
        {
            task.UserData = "<data/>";
            // The callback sets the InternalMethod handler's user data. Single requires exactly
            // one such handler to exist.
            task.ConversionTaskEventHandlers.Single(handler => handler.EventType == ConversionTaskEventType.InternalMethod).UserData = "VCN_Process";
        });

        XmlElement sent = connection.Request.DocumentElement;
        Assert.Equal("TASK0000000000000000000000000001", taskId);
        Assert.Equal("ConversionTask", sent.GetAttribute("type"));
        Assert.Equal("RULE1", sent.SelectSingleNode("rule_id").InnerText);
        // A new task is expected to be sent with status NotStarted.
        Assert.Equal("NotStarted", sent.SelectSingleNode("status").InnerText);
        Assert.Equal("<data/>", sent.SelectSingleNode("user_data").InnerText);
        Assert.Equal("VCN_Process", sent.SelectSingleNode("Relationships/Item[event_type='InternalMethod']/user_data").InnerText);
        Assert.Equal("OnDone", sent.SelectSingleNode("Relationships/Item[event_type='CompleteEvent']/user_data").InnerText);
    }

    [Fact]
    public void AViewsConversionTaskKeepsTheFileItsRequestNames()
    {
        var connection = new AddingConnection();
        var inDom = new XmlDocument();
        inDom.LoadXml("<Item type='ConversionTask' action='CreateConversionTask'><rule_id>RULE1</rule_id><file_id>FILE1</file_id><file_type>TYPE1</file_type></Item>");

        // As CreateConversionTask passes it: the request has no id.
        new InnovatorConversionManager(connection).ProcessRequest(string.Empty, inDom);

        XmlElement sent = connection.Request.DocumentElement;
        // The CreateConversionTask request is expected to go out with the add action, with file_id
        // copied through unchanged.
        Assert.Equal("add", sent.GetAttribute("action"));
        Assert.Equal("FILE1", sent.SelectSingleNode("file_id").InnerText);
    }
}
