using System;
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using IGetItem = Aras.Server.Core.Abstractions.Internal.IGetItem;
using IXmlProxy = Aras.Server.Core.Abstractions.IXmlProxy;
using Aras.Server.Core.SoapActions;

namespace Aras.Server.Core {
	/// <contentlist>
	///   <content address="CallContext.XML" name="XML Property" />
	///   <content address="M:Aras.Server.Core.XmlProxy.MakeBorders(System.Xml.XmlDocument)" name="MakeBorders Method" />
	///   <content address="M:Aras.Server.Core.XmlProxy.MakeBorders(System.Xml.XmlDocument@,System.Boolean)" name="MakeBorders Method (XmlDocument, Boolean)" />
	///   <content address="M:Aras.Server.Core.XmlProxy.CreateItemProperty(System.Xml.XmlElement,System.String)" name="CreateItemProperty Method" />
	///   <content address="M:Aras.Server.Core.XmlProxy.GetNodeElement(System.Xml.XmlNode,System.String)" name="GetNodeElement Method" />
	///   <content address="M:Aras.Server.Core.XmlProxy.CreateNewItem(System.String,System.Xml.XmlDocument@)" name="CreateNewItem Method" />
	///   <content address="M:Aras.Server.Core.XmlProxy.CreateXMLDocument" name="CreateXMLDocument Method" />
	///   <content address="M:Aras.Server.Core.XmlProxy.CreateXMLDocument(System.String)" name="CreateXMLDocument Method (String)" />
	///   <content address="M:Aras.Server.Core.XmlProxy.GetFaultCode(System.Xml.XmlDocument@)" name="GetFaultCode Method" />
	///   <content address="M:Aras.Server.Core.XmlProxy.GetFaultDetails(System.Xml.XmlDocument@)" name="GetFaultDetails Method" />
	///   <content address="M:Aras.Server.Core.XmlProxy.RemoveItemProperty(System.Xml.XmlElement@,System.String@)" name="RemoveItemProperty Method" />
	///   <content address="M:Aras.Server.Core.XmlProxy.GetRequestItem(System.Xml.XmlDocument@)" name="GetRequestItem Method" />
	///   <content address="M:Aras.Server.Core.XmlProxy.GetResponseItem(System.Xml.XmlDocument)" name="GetResponseItem Method" />
	///   <content address="M:Aras.Server.Core.XmlProxy.IsItemPropertyExist(System.Xml.XmlElement@,System.String@)" name="IsItemPropertyExist Method" />
	///   <content address="M:Aras.Server.Core.XmlProxy.SetErrorMessage(System.Xml.XmlDocument,System.Int64,System.String)" name="SetErrorMessage Method" />
	///   <content address="M:Aras.Server.Core.XmlProxy.SetErrorMessage(System.Xml.XmlDocument,System.Int64,System.String,System.String)" name="SetErrorMessage Method (XmlDocument, Int64, String, String)" />
	///   <content address="M:Aras.Server.Core.XmlProxy.SetItemProperty(System.Xml.XmlElement@,System.String@,System.String@)" name="SetItemProperty Method" />
	///   <content address="M:Aras.Server.Core.XmlProxy.SetNodeElement(System.Xml.XmlElement@,System.String@,System.String@)" name="SetNodeElement Method" />
	///   <content address="M:Aras.Server.Core.XmlProxy.GetFaultString(System.Xml.XmlDocument@)" name="GetFaultString Method" />
	/// </contentlist>
	public class XmlProxy : XML, IXmlProxy {
		/// <summary>
		/// Used only by CreateNewItem to look up the item type and its properties.
		/// </summary>
		private readonly ICacheItemType _cacheItemType;
		private readonly ICacheProperties _cacheProperties;
		private readonly IGuidModule _guid;

		/// <summary>
		/// The shared modules go to the XML base class; only the item cache and guid modules are
		/// held here.
		/// </summary>
		internal XmlProxy(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IInnovatorContext contextII, IGuidModule guid, IGetItem getItem, ITemplateLoader templateLoader, ISoapActionNameTransformer soapActionNameTransformer) : base(contextII, getItem, templateLoader, soapActionNameTransformer) {
			_cacheItemType = cacheItemType;
			_cacheProperties = cacheProperties;
			_guid = guid;
		}

		public static XmlElement MakeBorders(XmlDocument xmlDom) {
			// Static twin of the instance MakeBorders without the I18N flag.
			return Soap.MakeBordersImplementation(xmlDom);
		}

		/// <summary>
		/// Method called from XML Parser to make borders (outer envelope)
		/// </summary>
		/// <param name="xmlDom">Dom to add borders to</param>
		/// <param name="useI18NNamespace">if set to <c>true</c> [use I18 N namespace].</param>
		/// <returns>New Body element</returns>
		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
		public XmlElement MakeBorders(ref XmlDocument xmlDom, bool useI18NNamespace) {
			return Soap.MakeBordersImplementation(xmlDom, useI18NNamespace);
		}

		/// <summary>
		/// Creates an item property node if it does not exist
		/// </summary>
		/// <param name="node">The XML DOM element to examine</param>
		/// <param name="element">The element name</param>
		/// <returns>Returns the element (new or existing) matching the element name requested</returns>
		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
		public XmlElement CreateItemProperty(XmlElement node, string element) {
			// An existing element with the same name is returned, not duplicated.
			return BaseXml.AppendNewElementIfNotExist(node, element);
		}

		public static string GetNodeElement(XmlNode anode, string elementXPath) {
			return BaseXml.GetNodeElement(anode, elementXPath);
		}

		/// <summary>
		/// Creates new Item
		/// </summary>
		/// <param name="itemTypeName">Name of the Item Type</param>
		/// <param name="itemDom">Xml Dom to put Item in</param>
		/// <returns>New generated element</returns>
		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
		public XmlElement CreateNewItem(string itemTypeName, ref XmlDocument itemDom) {
			// Looked up by name; a type missing from the cache is handled by the cache and not
			// checked here.
			ItemTypeInfo itemType = _cacheItemType.GetItemType(CriteriaType.Name, itemTypeName);
			PropertiesList properties = itemType.GetProperties(_cacheProperties);
			// New ids come from the guid module, so each call gives a new item id.
			return XmlItem.CreateNewItem(itemDom, itemType, properties, _guid);
		}

		/// <summary>
		/// Wraps creation of a new XML document via Windows API
		/// </summary>
		/// <returns>new xml document</returns>
		[Obsolete("Obsolete since 9.3.0 SP4. Use static Aras.Server.Core.XML.CreateNewXMLDocument() instead.", true)]
		public XmlDocument CreateXMLDocument() {
			// Obsolete with error set to true; calls the static factory.
			return XML.CreateNewXMLDocument();
		}

		/// <summary>
		///   Creates the XML document.
		/// </summary>
		/// <returns>new xml document</returns>
		[Obsolete("Obsolete since 9.3.0 SP4. Use static Aras.Server.Core.XML.CreateNewXMLDocument(string xmlString) instead.", true)]
		public XmlDocument CreateXMLDocument(string ldstr) {
			return XML.CreateNewXMLDocument(ldstr);
		}

		/// <summary>
		/// Method returns fault code of a Soap message
		/// </summary>
		/// <param name="dom">dom document to execute</param>
		/// <returns>Error message</returns>
		[Obsolete("Obsolete since 9.3. Obsolete because faultcode must be a qualified name.", false)] 
		public long GetFaultCode(ref XmlDocument dom) {
			// Reads the text of faultcode; a missing fault gives an empty string, which is read as
			// code 0.
			string faultCode = XML.GetFaultCodeAsAString(dom);

			long code;

			if (faultCode.Length == 0) {
				// Empty code counts as no fault, so 0 is returned.
				code = 0;
			} else {
				try {
					// Invariant culture, so "-5" gives -5 on any server locale.
					code = Convert.ToInt64(faultCode, CultureInfo.InvariantCulture);
				} catch (FormatException) {
					// A qualified code such as "soap:Server" cannot be parsed and is reported as
					// 1, a generic fault.
					code = 1;
				} catch (OverflowException) {
					// A code too big for a long, such as "99999999999999999999", is also reported
					// as 1.
					code = 1;
				}
			}
			return code;
		}

		/// <summary>
		/// Method returns extended message of a Soap message
		/// </summary>
		/// <param name="dom">document to execute</param>
		/// <returns>Error message</returns>
		[Obsolete("Obsolete since 9.3. Obsolete because Fault detail value is not just a string.", false)]
		public string GetFaultDetails(ref XmlDocument dom) {
			//           <soap:Fault>  
			//             <faultcode>soap:Server</faultcode> 
			//             <faultstring>Server Error</faultstring>  
			//               <detail>  
			//                 <ISO:errorCode>E0e539090</ISO:errorCode>  
			//               </detail> 
			//            </soap:Fault>
			if (dom == null) {
				throw new ArgumentNullException("dom");
			}

			// Only a detail element with no namespace is read; its text joins the text of all
			// children, so markup inside is lost.
			XmlNode detailNode = dom.SelectSingleNode("/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Fault' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/detail");
			if (detailNode == null) {
				// No fault or no detail gives an empty string.
				return string.Empty;
			}

			return detailNode.InnerText;
		}

		/// <summary>
		///   Removes the item property.
		/// </summary>
		/// <param name="node">The node.</param>
		/// <param name="element">The element.</param>
		/// <returns>True if the node is removed, false otherwise</returns>
		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.")]
		public bool RemoveItemProperty(ref XmlElement node, ref string element) {
			if (node == null) {
				// Checked here so the call fails before reaching XmlItem.
				throw new ArgumentNullException("node");
			}

			return XmlItem.RemoveItemProperty(node, element);
		}

		/// <summary>
		/// Get Request Item 
		/// </summary>
		/// <param name="dom">The dom.</param>
		/// <returns>The request item</returns>
		[Obsolete("Obsolete since 9.3. Do not use in core. Use SelectSingleNode(\"//Item\") instead.", true)]
		public XmlElement GetRequestItem(ref XmlDocument dom) {
			if (dom == null) {
				throw new ArgumentNullException("dom");
			}

			// Finds the first Item anywhere in the document, in document order, or null if there
			// is none.
			return dom.SelectSingleNode("//Item") as XmlElement;
		}

		/// <summary>
		/// Get Response Item
		/// </summary>
		/// <param name="responseDom">The response dom.</param>
		/// <returns>The response item</returns>
		[Obsolete("Obsolete since 9.3. Do not use in core. Use SelectSingleNode(\"//Item\") instead.", true)]
		public XmlElement GetResponseItem(XmlDocument responseDom) {
			if (responseDom == null) {
				throw new ArgumentNullException("responseDom");
			}

			// Same first-Item lookup as GetRequestItem, on the response document.
			return responseDom.SelectSingleNode("//Item") as XmlElement;
		}

		/// <summary>
		/// Check if xpath exists in item.
		/// </summary>
		/// <param name="node"> item node </param>
		/// <param name="elementXPath"> Xpath needed to check for existence </param>
		/// <returns> true or false value of Xpath </returns>
		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
		public bool IsItemPropertyExist(ref XmlElement node, ref string elementXPath) {
			if (node == null) {
				// Checked here; a null elementXPath is passed on unchecked.
				throw new ArgumentNullException("node");
			}

			return XmlItem.ItemPropertyExists(node, elementXPath);
		}

		/// <summary>
		/// Sets the error message.
		/// </summary>
		/// <param name="xmlDom">The XML DOM.</param>
		/// <param name="faultCode">The fault code.</param>
		/// <param name="faultString">The fault string.</param>
		[Obsolete("Obsolete since 8.3. Obsolete because faultcode must be qualified name.", false)]
		public void SetErrorMessage(XmlDocument xmlDom, long faultCode, string faultString) {
			// The numeric code becomes an invariant string, and faultString fills both the new and
			// the legacy fault string.
			XML.SetErrorMessageImplementation(xmlDom, faultCode.ToString(CultureInfo.InvariantCulture), faultString, faultString,
				null);
		}

		/// <summary>
		/// Sets the error message.
		/// </summary>
		/// <param name="xmlDom">The XML DOM.</param>
		/// <param name="faultCode">The fault code.</param>
		/// <param name="detail">The detail.</param>
		/// <param name="faultString">The fault string.</param>
		[Obsolete("Obsolete since 8.3. Obsolete because faultcode must be qualified name.", false)]
		public void SetErrorMessage(XmlDocument xmlDom, long faultCode, string detail, string faultString) {
			// Here detail goes in as the fault string and faultString as the legacy fault string,
			// so the two overloads place their text differently.
			XML.SetErrorMessageImplementation(xmlDom, faultCode.ToString(CultureInfo.InvariantCulture), detail, faultString,
				null);
		}

		/// <summary>
		/// Sets the property value.
		/// </summary>
		/// <param name="node">  The  XML DOM element to examine </param>
		/// <param name="element"> The element  name </param>
		/// <param name="value"> The element value</param>
		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
		public void SetItemProperty(ref XmlElement node, ref string element, ref string value) {
			// Sets the value of the named property through XmlItem.
			XmlItem.SetItemProperty(node, element, value);
		}

		/// <summary>
		/// Sets node element value.
		/// Synonymous
		/// </summary>
		/// <param name="node">  The  XML DOM element to modify </param>
		/// <param name="element"> The element  name </param>
		/// <param name="value"> The element value</param>
		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
		public void SetNodeElement(ref XmlElement node, ref string element, ref string value) {
			// Same call as SetItemProperty; kept as a synonym only.
			XmlItem.SetItemProperty(node, element, value);
		}

		/// <summary>
		/// Returns fault string for SOAP response
		/// </summary>
		/// <param name="dom">The XmlDocument DOM to retrieve fault string from</param>
		/// <returns>Fault string if any</returns>
		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
		public string GetFaultString(ref XmlDocument dom) {
			// Fault string lookup is left to the Soap helper.
			return Soap.GetFaultString(dom);
		}
	}
}
