using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    /// <summary>
    /// Contract for every SOAP action. Results are written into the outDom the caller supplies.
    /// </summary>
    internal interface ISoapActionHandler
    {
        void Apply(XmlDocument inDom, XmlDocument outDom);
    }
}
