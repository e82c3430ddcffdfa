/*
 * Declares vault server calls: sending a SOAP request with or without headers, a user name, a
 * rollback flag and a timeout. It also covers sending a dictionary of requests under one SOAP
 * action, URL transformation, and vault server events.
 */
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    internal interface IVaultServer
    {
        void SendRequestToVaultServer(string inVaultServerUrl, string inXml, string soapAction, XmlDocument outDom, IDictionary<string,string> headers, string userName, bool doRollback, int timeout);
        void SendRequestToVaultServer(string inVaultServerUrl, string inXml, string soapAction, XmlDocument outDom);
        void SendSafeRequestsToVaultServer(Dictionary<string, string> requestDictionary, string soapAction, XmlDocument outDom);
        void TransformVaultServerUrl(XmlDocument inDom, XmlDocument outDom);
        void ApplyVaultServerEvents(XmlDocument inDom, XmlDocument outDom);
    }
}
