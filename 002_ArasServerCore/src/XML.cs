using System;
using System.Xml;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using IGetItem = Aras.Server.Core.Abstractions.Internal.IGetItem;
using Aras.Server.Core.SoapActions;
using IXml = Aras.Server.Core.Abstractions.IXml;

namespace Aras.Server.Core {
	/// <contentlist>
	///   <content address="CallContext.XML" name="XML Property" />
	///   <content address="M:Aras.Server.Core.XML.CreateNewXMLDocument" name="CreateNewXMLDocument Method" />
	///   <content address="M:Aras.Server.Core.XML.CreateNewXMLDocument(System.String)" name="CreateNewXMLDocument Method" />
	///   <content address="M:Aras.Server.Core.XML.SetErrorMessageImplementation(System.Xml.XmlDocument,System.String,System.String,System.String,System.String)" name="SetErrorMessageImplementation Method" />
	///   <content address="M:Aras.Server.Core.XML.MakeResponseMessage(System.Xml.XmlDocument,System.String)" name="MakeResponseMessage Method" />
	///   <content address="M:Aras.Server.Core.XML.MakeResponseId(System.Xml.XmlDocument,System.String)" name="MakeResponseId Method" />
	///   <content address="M:Aras.Server.Core.XML.MakeBody(System.Xml.XmlDocument)" name="MakeBody Method" />
	///   <content address="M:Aras.Server.Core.XML.MakeBody(System.Xml.XmlDocument,System.Boolean)" name="MakeBody Method (Boolean)" />
	///   <content address="M:Aras.Server.Core.XML.SelectOrAppendMessage(System.Xml.XmlDocument)" name="SelectOrAppendMessage Method" />
	///   <content address="M:Aras.Server.Core.XML.SetResult(System.Xml.XmlDocument@,System.String@)" name="SetResult Method" />
	///   <content address="M:Aras.Server.Core.XML.IsItemPropertyNull(System.Xml.XmlElement@,System.String@)" name="IsItemPropertyNull Method" />
	///   <content address="M:Aras.Server.Core.XML.SetItemPropertyNull(System.Xml.XmlElement@,System.String,System.Boolean)" name="SetItemPropertyNull Method (XmlElement, String, Boolean)" />
	///   <content address="M:Aras.Server.Core.XML.SetItemPropertyNullInternal(System.Xml.XmlElement,System.String,System.Boolean)" name="SetItemPropertyNullInternal Method" />
	///   <content address="M:Aras.Server.Core.XML.GetItemProperty(System.Xml.XmlNode,System.String)" name="GetItemProperty Method" />
	///   <content address="M:Aras.Server.Core.XML.SetItemPropertyAttribute(System.Xml.XmlElement,System.String,System.String,System.String)" name="SetItemPropertyAttribute Method" />
	///   <content address="M:Aras.Server.Core.XML.GetRelId(System.Xml.XmlElement,System.String)" name="GetRelId Method" />
	///   <content address="M:Aras.Server.Core.XML.HasFault(System.Xml.XmlDocument,System.Boolean)" name="HasFault Method" />
	///   <content address="M:Aras.Server.Core.XML.GetFaultCodeAsAString(System.Xml.XmlDocument)" name="GetFaultCodeAsAString Method" />
	///   <content address="M:Aras.Server.Core.XML.GetFaultActor(System.Xml.XmlDocument)" name="GetFaultActor Method" />
	///   <content address="M:Aras.Server.Core.XML.Escape4XML(System.String)" name="Escape4XML Method" />
	///   <content address="M:Aras.Server.Core.XML.WrapInEnvelope(System.String)" name="WrapInEnvelope Method" />
	///   <content address="M:Aras.Server.Core.XML.LoadTemplate(System.Xml.XmlDocument,System.String)" name="LoadTemplate Method" />
	///   <content address="M:Aras.Server.Core.XML.GetTemplate(System.String)" name="GetTemplate Method" />
	/// </contentlist>
	public class XML : CCProxy, IXml {
		/// <summary>
		/// The context gives access to request headers, which MakeResponseMessage needs.
		/// </summary>
		private readonly IInnovatorContext _contextII;
		private readonly IGetItem _getItem;
		private readonly ITemplateLoader _templateLoader;
		private readonly ISoapActionNameTransformer _soapActionNameTransformer;
		/// <summary>
		/// Internal; XmlProxy passes these same modules through its own constructor.
		/// </summary>
		internal XML(IInnovatorContext contextII, IGetItem getItem, ITemplateLoader templateLoader, ISoapActionNameTransformer soapActionNameTransformer) {
			_contextII = contextII;
			_getItem = getItem;
			_templateLoader = templateLoader;
			_soapActionNameTransformer = soapActionNameTransformer;
		}

		public static XmlDocument CreateNewXMLDocument() {
			// Static so callers need no call context to get a new document.
			return BaseXml.CreateNewXMLDocument();
		}

		public static XmlDocument CreateNewXMLDocument(string xmlString) {
			return BaseXml.CreateNewXMLDocument(xmlString);
		}

		protected static void SetErrorMessageImplementation(XmlDocument xmlDom, string faultCode, string faultString,
			string legacyFaultString, string stackTrace) {
			// Protected and static so XmlProxy can build faults from numeric codes; the legacy
			// fault string is passed on beside the new one.
			Soap.SetErrorMessageImplementation(xmlDom, faultCode, faultString, legacyFaultString, stackTrace);
		}

		/// <summary>
		///   Takes a XML DOM containing a response envelope and builds the correct response structure for that envelope
		///   eg &lt;AML&gt;&lt;Result&gt;&lt;[message]&gt;&lt;/&gt;&lt;/&gt;&lt;/AML&gt;
		/// </summary>
		/// <param name="xmlDom">  The XML DOM returned by ArasCore or returned to the Message Dispatcher </param>
		/// <param name="msg">     Message to return</param>
		/// 
    /// <seealso cref="T:Aras.Server.Core.CallContext"/>
    /// <seealso cref="P:Aras.Server.Core.CallContext.XML"/>
    /// <seealso cref="M:Aras.Server.Core.XML.MakeResponseMessage(System.Xml.XmlDocument,System.String)"/>
    public void MakeResponseMessage(XmlDocument xmlDom, string msg) {
			// The decoded SOAPACTION header decides how the response element is named, so the same
			// message gives different structure for different actions.
			Soap.MakeResponseMessage(xmlDom, msg, _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
		}

		public static XmlNode MakeResponseId(XmlDocument xml, string id) {
			return Soap.MakeResponseId(xml, id);
		}

		public XmlElement MakeBody(XmlDocument xmlDom) {
			return Soap.MakeBody(xmlDom);
		}

		public XmlElement MakeBody(XmlDocument xmlDom, bool useI18NNamespace) {
			return Soap.MakeBody(xmlDom, useI18NNamespace);
		}

		public XmlElement SelectOrAppendMessage(XmlDocument xmlDom) {
			// Checked here because SelectSingleNode below would otherwise fail with a less clear
			// exception.
			if (xmlDom == null) {
				throw new ArgumentNullException("xmlDom");
			}

			// Accepts Envelope and Body either in the SOAP 1.1 envelope namespace or in no
			// namespace, matched by local name.
			var soapEnvelopeBodyElement = xmlDom.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]") as XmlElement;

			if (soapEnvelopeBodyElement == null) {
				// No SOAP body means null is returned and nothing is added to the document.
				return null;
			}

			// An existing Message element is reused, so repeat calls never add a second one.
			return BaseXml.AppendNewElementIfNotExist(soapEnvelopeBodyElement, "Message");
		}

		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
		public void SetResult(ref XmlDocument xmlDom, ref string resultText) {
			Soap.SetResult(xmlDom, resultText);
		}

		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
		public static bool IsItemPropertyNull(ref XmlElement node, ref string elementName) {
			// The ref modifiers only keep the old signature; neither argument is reassigned.
			return XmlItem.IsItemPropertyNull(node, elementName);
		}

		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
		public static void SetItemPropertyNull(ref XmlElement node, ref string element, bool setNullFlag) {
			XmlItem.SetItemPropertyNull(node, element, setNullFlag);
		}

		public static void SetItemPropertyNullInternal(XmlElement node, string element, bool setNullFlag) {
			// Same work as SetItemPropertyNull, without ref parameters.
			XmlItem.SetItemPropertyNull(node, element, setNullFlag);
		}

		/// <summary>
		///   Obtains the item property.
		/// </summary>
		/// <param name="node">     The node.</param>
		/// <param name="elementXPath">The element.</param>
		/// <returns>Property value or empty string if there is no such property</returns>
		public string GetItemProperty(XmlNode node, string elementXPath) {
			// Returns an empty string when the property is missing.
			return XmlItem.GetItemProperty(node, elementXPath);
		}

		/// <summary>
		/// Applies attribute to item property value
		/// </summary>
		/// <param name="item">Item node</param>
		/// <param name="propertyName">Property name that the <paramref name="attribute"/> is applied to</param>
		/// <param name="attribute">Attribute name</param>
		/// <param name="value">Attribute value</param>
		public void SetItemPropertyAttribute(XmlElement item, string propertyName, string attribute, string value) {
			XmlItem.SetItemPropertyAttribute(item, propertyName, attribute, value);
		}

		public string GetRelId(XmlElement parentItem, string tagName) {
			return _getItem.GetRelId(parentItem, tagName);
		}

		public bool HasFault(XmlDocument dom, bool ignoreZeroFaultCode) {
			// With ignoreZeroFaultCode set, a fault whose code is zero may be read as no fault.
			return Soap.HasFault(dom, ignoreZeroFaultCode);
		}

		protected static string GetFaultCodeAsAString(XmlDocument dom) {
			// A null document throws, while a document with no fault gives an empty string.
			if (dom == null) {
				throw new ArgumentNullException("dom");
			}

			// Only faultcode elements with no namespace are found under the Fault element; a
			// prefixed faultcode is missed.
			XmlNode faultCodeNode = dom.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Fault' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/faultcode");
			if (faultCodeNode == null) {
				// No fault, or no faultcode inside it, gives an empty string and not null.
				return string.Empty;
			}

			return faultCodeNode.InnerText;
		}

		public string GetFaultActor(XmlDocument dom) {
			if (dom == null) {
				throw new ArgumentNullException("dom");
			}

			// Same path as the fault code lookup, ending at a faultactor element with no
			// namespace.
			XmlNode faultActorNode = dom.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Fault' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/faultactor");
			if (faultActorNode == null) {
				return string.Empty;
			}

			return faultActorNode.InnerText;
		}

		public string Escape4XML(string xmlString) {
			return BaseXml.Escape4XML(xmlString);
		}

		public string WrapInEnvelope(string xmlToWrap) {
			// Extension method call, so a null string fails inside that extension.
			return xmlToWrap.WrapInEnvelope();
		}

		public void LoadTemplate(XmlDocument outDom, string template) {
			// Loads the named template into outDom, which is changed in place.
			_templateLoader.LoadTemplate(outDom, template);
		}

		public XmlDocument GetTemplate(string template) {
			return _templateLoader.GetTemplate(template);
		}
	}
}
