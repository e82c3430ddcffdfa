using System.Xml;

namespace Aras.Server.Core.SoapActions
{
    /// <summary>
    /// Contract for every SOAP action. Results are written into the outDom the caller supplies.
    /// Its Apply(inDom, outDom) is the one of <see cref="IActionHandler"/>, so these classes are
    /// registered and run like the other IActionHandler SOAP actions.
    /// </summary>
    internal interface ISoapActionHandler : IActionHandler
    {
    }
}
