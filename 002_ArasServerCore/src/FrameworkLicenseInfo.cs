/*
 * Adds a license property to the response item and fills it with add-on entries taken from the
 * server XML configuration. Issuer and name values in the request item can narrow which entries
 * are chosen. Each entry goes to a license validator, picked either from its validation
 * attribute's type name or from its issuer. Non-empty validator output replaces the entry's XML
 * before it is imported into the output document.
 */
using System;
using System.Xml;
using System.Text;
using System.Globalization;
using Aras.Server.Licensing;

namespace Aras.Server.Core
{
	internal class FrameworkLicenseInfo : IFrameworkLicenseInfo
	{
        private readonly IInnovatorServerConfig _serverConfig;

        public FrameworkLicenseInfo(IInnovatorServerConfig serverConfig)
        {
            _serverConfig = serverConfig;
        }

        public void GetLicenseInfo(XmlElement item, XmlDocument outDom) 
		{
            XmlElement licenseNode = XmlItem.SetItemProperty(Soap.MakeBordersImplementation(outDom), "license", string.Empty);

            XmlItem.SetItemProperty(licenseNode, "expires_on", "2014-12-31");

			StringBuilder query = new StringBuilder("/Innovator/License/add-on");
            if (item != null)
            {
                XmlElement issuerNode = (XmlElement)item.SelectSingleNode("issuer");
                XmlElement nameNode = (XmlElement)item.SelectSingleNode("name");
                // A value containing an apostrophe is left out of the filter because it would
                // break the single-quoted XPath literal; issuer X and name Y give
                // "/Innovator/License/add-on[@issuer='X'][@name='Y']".
                if (issuerNode != null && !issuerNode.IsEmpty && !issuerNode.InnerText.Contains("'"))
                {
                    query.AppendFormat(CultureInfo.InvariantCulture, "[@issuer='{0}']", issuerNode.InnerText);
                }
                if (nameNode != null && !nameNode.IsEmpty && !nameNode.InnerText.Contains("'"))
                {
                    query.AppendFormat(CultureInfo.InvariantCulture, "[@name='{0}']", nameNode.InnerText);
                }
            }
            
            string xPath = query.ToString();

            XmlNodeList additional = _serverConfig.GetXmlConfig().SelectNodes(xPath);
			for(int i = 0; i <= additional.Count - 1; i++) 
			{
				XmlElement addOn = (XmlElement)additional[i];
				string validation = addOn.GetAttribute("validation");
				string issuer = addOn.GetAttribute("issuer");

				Type license = null;
				if(!string.IsNullOrEmpty(validation))
				{
					// Passing true makes GetType throw if the type name cannot be resolved, rather
					// than return null.
					license = Type.GetType(validation, true);
				}
				else if(!string.IsNullOrEmpty(issuer) && issuer == "Example Corp")
				{
					license = typeof(Aras.Server.License);
				}

				// An add-on with neither a validation type nor a matching issuer is appended
				// unchanged.
				if(license != null)
				{
					string validatedXML = LicenseManagerFactory.CreateInstance(license).Validate(addOn.OuterXml);
					if(!String.IsNullOrEmpty(validatedXML))
					{
						XmlDocument replaceXML = BaseXml.CreateNewXMLDocument();
						replaceXML.LoadXml(validatedXML);
						addOn = replaceXML.DocumentElement;
					}
				}

				// The node belongs to the configuration document or to replaceXML, so it is
				// deep-copied into the output document before it is appended.
				XmlNode importedAddon = licenseNode.OwnerDocument.ImportNode(addOn, true);
				licenseNode.AppendChild(importedAddon);
			}
		}
	}
}
