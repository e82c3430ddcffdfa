using System;
using System.Xml;

namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// SOAP and AML helpers of the server method API (CallContext.XML).
    /// </summary>
    public interface IXml
    {
        void MakeResponseMessage(XmlDocument xmlDom, string msg);

        XmlElement MakeBody(XmlDocument xmlDom);

        XmlElement MakeBody(XmlDocument xmlDom, bool useI18NNamespace);

        /// <summary>
        /// Returns the Message element of the SOAP body, appending it when missing; null when the document has no body.
        /// </summary>
        XmlElement SelectOrAppendMessage(XmlDocument xmlDom);

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void SetResult(ref XmlDocument xmlDom, ref string resultText);

        string GetItemProperty(XmlNode node, string elementXPath);

        void SetItemPropertyAttribute(XmlElement item, string propertyName, string attribute, string value);

        string GetRelId(XmlElement parentItem, string tagName);

        bool HasFault(XmlDocument dom, bool ignoreZeroFaultCode);

        string GetFaultActor(XmlDocument dom);

        string Escape4XML(string xmlString);

        string WrapInEnvelope(string xmlToWrap);

        void LoadTemplate(XmlDocument outDom, string template);

        XmlDocument GetTemplate(string template);
    }
}
