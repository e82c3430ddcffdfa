/*
 * Declares response processing into a supplied document, either in general or for a named action.
 */
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IVaultResponseProcessor
    {
        void ProcessVaultAction(XmlDocument outDom, string action);
        void Process(XmlDocument outDom);
    }
}
