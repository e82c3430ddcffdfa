/*
 * Sends SOAP requests to vault servers and transforms or applies vault server data between request
 * and response documents.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IVaultServer
    {
        /// <summary>
        /// Full overload adds headers, user name, rollback flag and timeout, which the
        /// four-argument overload below leaves out.
        /// </summary>
        void SendRequestToVaultServer(VaultInfo vaultInfo, string inXml, string soapAction, XmlDocument outDom, IDictionary<string, string> headers, string userName, bool doRollback, int timeout);
        void SendRequestToVaultServer(VaultInfo vaultInfo, string inXml, string soapAction, XmlDocument outDom);
        /// <summary>
        /// Sends one request per VaultInfo key in the dictionary, with the value as its body.
        /// </summary>
        void SendSafeRequestsToVaultServer(Dictionary<VaultInfo, string> requestDictionary, string soapAction, XmlDocument outDom);
        void TransformVaultServerUrl(XmlDocument inDom, XmlDocument outDom);
        void ApplyVaultServerEvents(XmlDocument inDom, XmlDocument outDom);
    }
}
