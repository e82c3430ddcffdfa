/*
 * Extends IXml with older XML helpers, so any IXmlProxy instance also offers every IXml member.
 * Every member declared here is obsolete. Both CreateXMLDocument overloads, GetRequestItem and
 * GetResponseItem fail to compile when called, while the rest only warn. Several helpers take
 * elements, documents or strings by ref, so an implementation may replace the caller's instance.
 */
using System;
using System.Xml;

namespace Aras.Server.Core.Abstractions
{
    /// <summary>
    /// The older XML helpers kept beside <see cref="IXml"/>; most members are obsolete.
    /// </summary>
    public interface IXmlProxy : IXml
    {
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        XmlElement MakeBorders(ref XmlDocument xmlDom, bool useI18NNamespace);

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        XmlElement CreateItemProperty(XmlElement node, string element);

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        XmlElement CreateNewItem(string itemTypeName, ref XmlDocument itemDom);

        /// <summary>
        /// Both overloads fail to compile; the messages name static replacements that need no
        /// instance of this interface.
        /// </summary>
        [Obsolete("Obsolete since 9.3.0 SP4. Use static Aras.Server.Core.XML.CreateNewXMLDocument() instead.", true)]
        XmlDocument CreateXMLDocument();

        [Obsolete("Obsolete since 9.3.0 SP4. Use static Aras.Server.Core.XML.CreateNewXMLDocument(string xmlString) instead.", true)]
        XmlDocument CreateXMLDocument(string ldstr);

        /// <summary>
        /// The fault code comes back as a long. The SetErrorMessage overloads below also take the
        /// code as a long and are retired for the same stated reason.
        /// </summary>
        [Obsolete("Obsolete since 9.3. Obsolete because faultcode must be a qualified name.", false)]
        long GetFaultCode(ref XmlDocument dom);

        [Obsolete("Obsolete since 9.3. Obsolete because Fault detail value is not just a string.", false)]
        string GetFaultDetails(ref XmlDocument dom);

        /// <summary>
        /// This attribute has no bool argument, which defaults to a warning, so calls still
        /// compile.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.")]
        bool RemoveItemProperty(ref XmlElement node, ref string element);

        /// <summary>
        /// Both fail to compile. The suggested SelectSingleNode("//Item") returns the first Item
        /// element found anywhere in the document, in document order.
        /// </summary>
        [Obsolete("Obsolete since 9.3. Do not use in core. Use SelectSingleNode(\"//Item\") instead.", true)]
        XmlElement GetRequestItem(ref XmlDocument dom);

        [Obsolete("Obsolete since 9.3. Do not use in core. Use SelectSingleNode(\"//Item\") instead.", true)]
        XmlElement GetResponseItem(XmlDocument responseDom);

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        bool IsItemPropertyExist(ref XmlElement node, ref string elementXPath);

        [Obsolete("Obsolete since 8.3. Obsolete because faultcode must be qualified name.", false)]
        void SetErrorMessage(XmlDocument xmlDom, long faultCode, string faultString);

        /// <summary>
        /// This overload differs from the one above only by the detail string placed between the
        /// fault code and the fault string.
        /// </summary>
        [Obsolete("Obsolete since 8.3. Obsolete because faultcode must be qualified name.", false)]
        void SetErrorMessage(XmlDocument xmlDom, long faultCode, string detail, string faultString);

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void SetItemProperty(ref XmlElement node, ref string element, ref string value);

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        void SetNodeElement(ref XmlElement node, ref string element, ref string value);

        [Obsolete("Obsolete since 9.3 SP6. Do not use in core.", false)]
        string GetFaultString(ref XmlDocument dom);
    }
}
