/*
 * Configuration element that holds one required base URL, read from its url attribute; the
 * converter joins relative image links onto it.
 */
using System.Configuration;

namespace Aras.MPP.Publishing
{
    public class BaseUrlElement : ConfigurationElement
    {
        private const string PropertyName = "url";

        [ConfigurationProperty(PropertyName, IsRequired = true)]
        public string Url
        {
            get
            {
                return (string)this[PropertyName];
            }
        }
    }
}
