using System.Xml;

namespace Aras.Server.Core.OData
{
    /// <summary>
    /// Runs the AML that an OData request turns into, as the HTTP method of that request asks.
    /// </summary>
    internal interface IInnovatorRequestsExecutor
    {
        XmlDocument ApplyAML(XmlDocument aml, HttpRequestMethod httpMethod);

        bool IsItemExists(string itemTypeName, string id);
    }
}
