/*
 * Pairs a property definition with the value sent for it, and writes both as the name and value
 * attributes of an af:property element when a fault carrying these details is serialized to SOAP.
 */
using System.Xml;
using System.Xml.XPath;

namespace Aras.Server.Core
{
    internal class FailedPropertyDetails : IExceptionDetail
    {
        private readonly string _propertyValue;

        internal FailedPropertyDetails(PropertyInfo propertyInfo, string propertyValue)
        {
            PropertyInfo = propertyInfo;
            _propertyValue = propertyValue;
        }

        public string GetNameOfDetail { get; set; }
        internal PropertyInfo PropertyInfo { get; }

        /// <summary>
        /// Casts faultDom to XmlDocument so the element is created in the fault document.
        /// </summary>
        public IXPathNavigable ToXmlElement(IXPathNavigable faultDom)
        {
            XmlElement propertyElement = ((XmlDocument)faultDom).CreateElement("af", "property", "http://www.vendor.example/InnovatorFault");

            propertyElement.SetAttribute("af:name", PropertyInfo.Name);
            propertyElement.SetAttribute("af:value", _propertyValue);
            return propertyElement;
        }
    }
}
