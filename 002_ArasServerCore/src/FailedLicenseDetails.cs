/*
 * Builds the XML element that describes a failed feature license check inside a fault document.
 * Each constructor sets the license plus either a restriction or a property name. ToXmlElement
 * always writes the license id and adds at most one of the other two, preferring the restriction.
 */
using System.Xml;
using System.Xml.XPath;
using Aras.Server.Licensing;

namespace Aras.Server.Core
{
    /// <summary>
    /// convert fault info to xml
    /// </summary>
    internal class FailedLicenseDetails : IExceptionDetail
    {
        private readonly IFeatureLicense _license;
        private readonly IRestriction _restriction;
        private readonly string _propertyName;

        internal FailedLicenseDetails(IFeatureLicense license, IRestriction resriction)
        {
            this._license = license;
            this._restriction = resriction;
        }
        internal FailedLicenseDetails(IFeatureLicense license, string propName)
        {
            this._license = license;
            this._propertyName = propName;
        }
        public string GetNameOfDetail { get; set; } 
        public IXPathNavigable ToXmlElement(IXPathNavigable faultDom)
        {
            // The fault DOM must be an XmlDocument; any other IXPathNavigable makes this cast
            // throw InvalidCastException.
            XmlDocument doc = (XmlDocument)faultDom;
            XmlElement result = doc.CreateElement("af", "FeatureLicense", "http://www.vendor.example/InnovatorFault");

	        result.SetAttribute("af:license", _license.Id);

            // When both the restriction and the property name are null, only the license attribute
            // is written.
            if (_restriction != null) 
                result.SetAttribute("af:resriction", _restriction.ToString());
            else if (_propertyName != null)
                result.SetAttribute("af:property", _propertyName);
            return result;
        }
    }		
}
