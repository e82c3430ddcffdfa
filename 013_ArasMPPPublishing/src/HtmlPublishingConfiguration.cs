/*
 * Configuration section read by the converter's default constructor, exposing two properties. The
 * BaseResourceUrls collection is optional, so its list of base URLs may be absent or empty. The
 * ConvertionTool element is required and supplies the path the PDF step hands to Prince.
 */
using System.Configuration;

namespace Aras.MPP.Publishing
{
    public class HtmlPublishingConfiguration : System.Configuration.ConfigurationSection
    {
        private const string BaseResourceUrlsPropertyName = "BaseResourceUrls";
        private const string ConvertionToolPropertyName = "ConvertionTool";

        [ConfigurationProperty(BaseResourceUrlsPropertyName)]
        public BaseUrlElementCollection BaseUrls
        { 
            get { return (BaseUrlElementCollection)this[BaseResourceUrlsPropertyName]; }
            set{ this[BaseResourceUrlsPropertyName] = value; }
        }

        [ConfigurationProperty(ConvertionToolPropertyName, IsRequired = true)]
        public ConvertionToolParamElement ConvertionTool
        {
            get { return (ConvertionToolParamElement)this[ConvertionToolPropertyName]; }
            set { this[ConvertionToolPropertyName] = value; }
        }
    }
}
