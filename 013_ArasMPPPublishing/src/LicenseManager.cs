/*
 * Wraps an Innovator connection to consume feature licenses and read extra license data.
 * GetLicenseData first consumes the feature to get a key. It then applies a server action on a
 * Feature License item with that key as its id, and returns the text of the first data/key node
 * found in the returned XML.
 */
using Aras.IOM;
using System;
using System.Globalization;
using System.Xml;

namespace Aras.MPP.Publishing
{
    public class LicenseManager : ILicenseManager
    {
        private const string FeatureLicenseName = "Feature License";
        private const string IdPropertyName = "id";
        private const string DataNodeXPath = "//data/key";
        private const string GetDataActionName = "tp_GetPDFConverterLicenseData";
        private const string AdditionalLicenseDtataPropertyName = "additional_license_data";


        private readonly Innovator _innovator;

        public LicenseManager(Innovator innovator)
        {
            _innovator = innovator;
        }

        public string ConsumeLicense(string featureName)
        {
            return _innovator.ConsumeLicense(featureName);
        }

        public string GetLicenseData(string featureName)
        {
            var licenseKey = ConsumeLicense(featureName);
            Item getDataAction = _innovator.newItem(FeatureLicenseName, GetDataActionName);
            getDataAction.setProperty(IdPropertyName, licenseKey);
            getDataAction = getDataAction.apply();
            // A failed action throws with the server's error text instead of returning an empty
            // key.
            if (getDataAction.isError())
            {
                throw new Exception(string.Format(CultureInfo.InvariantCulture, "Error getting additionalLicenseData: {0}", getDataAction.getErrorString()));
            }
            var resultProperty = getDataAction.getProperty(AdditionalLicenseDtataPropertyName);
            // A missing or empty additional-data property yields an empty string rather than an
            // XML parse error.
            if (string.IsNullOrEmpty(resultProperty))
            {
                return string.Empty;
            }

            var resultDocument = new XmlDocument();
            resultDocument.LoadXml(resultProperty);
            // The XPath searches the whole document, so the first key under any data element is
            // used, and the method returns an empty string when none exists.
            var dataNode = resultDocument.SelectSingleNode(DataNodeXPath);
            return dataNode?.InnerText ?? string.Empty;
        }
    }
}
