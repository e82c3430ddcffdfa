/*
 * Checks the Soap helpers on SOAP envelopes. A fault written by SetErrorMessage reads back. A
 * fault with code 0 counts as a fault but not as an error. The readable message falls back to the
 * detail when there is no faultstring. A Result body is found as the answer and holds no fault.
 */
using System.Xml;
using Aras.Server.Core;
using Xunit;

namespace Aras.Tests.Shared;

public class SoapFaultTests
{
    private const string EnvelopeStart = "<SOAP-ENV:Envelope xmlns:SOAP-ENV='http://schemas.xmlsoap.org/soap/envelope/'><SOAP-ENV:Body>";
    private const string EnvelopeEnd = "</SOAP-ENV:Body></SOAP-ENV:Envelope>";

    /// <summary>
    /// Wraps the body in a SOAP 1.1 envelope, so Body and Fault sit under the envelope namespace
    /// the helpers look for.
    /// </summary>
    private static XmlDocument Response(string body)
    {
        var doc = new XmlDocument();
        doc.LoadXml(EnvelopeStart + body + EnvelopeEnd);
        return doc;
    }

    [Fact]
    public void FaultWrittenIntoAResponseIsReadBack()
    {
        var dom = new XmlDocument();

        // The document starts empty, yet the fault is found afterwards, so this call writes the
        // whole response.
        Soap.SetErrorMessage(dom, new XmlQualifiedName("Server", "SOAP-ENV"), "No items of type Part found.");

        Assert.True(Soap.HasAnyFault(dom));
        Assert.True(Soap.HasNonZeroFault(dom));
        Assert.False(Soap.HasZeroFault(dom));
        Assert.Equal("No items of type Part found.", Soap.GetFaultString(dom));
        Assert.Equal("No items of type Part found.", Soap.GetHumanReadableFaultMessage(dom));
        // A fault response has no result node.
        Assert.Null(Soap.GetResultNodeFromResponse(dom));
    }

    [Fact]
    public void ZeroFaultCodeIsAFaultButNotAnError()
    {
        var dom = Response("<SOAP-ENV:Fault><faultcode>0</faultcode><faultstring>No items found.</faultstring></SOAP-ENV:Fault>");

        Assert.True(Soap.HasAnyFault(dom));
        Assert.True(Soap.HasZeroFault(dom));
        Assert.False(Soap.HasNonZeroFault(dom));
        // Once the zero code is ignored, HasFault reports no fault.
        Assert.False(Soap.HasFault(dom, ignoreZeroFaultCode: true));
    }

    [Fact]
    public void FaultWithoutFaultStringFallsBackToDetailAndResultIsNoFault()
    {
        var fault = Response("<SOAP-ENV:Fault><faultcode>SOAP-ENV:Server</faultcode><detail>Access denied</detail></SOAP-ENV:Fault>");
        var result = Response("<Result><Item type='Part' id='1'/></Result>");

        Assert.Equal("Access denied", Soap.GetHumanReadableFaultMessage(fault));
        // A missing faultstring reads as an empty string, not null.
        Assert.Equal(string.Empty, Soap.GetFaultString(fault));
        Assert.False(Soap.HasAnyFault(result));
        Assert.Equal("Result", Soap.GetResultNodeFromResponse(result)!.Name);
        // ResultItemXPath selects the single Item of the result.
        Assert.Single(result.SelectNodes(Soap.ResultItemXPath)!.Cast<XmlNode>());
    }
}
