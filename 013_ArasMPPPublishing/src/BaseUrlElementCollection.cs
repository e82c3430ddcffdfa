/*
 * Configuration collection of base URL elements: it creates new entries as BaseUrlElement and keys
 * each entry by its url value, so entries are identified by URL.
 */
using System.Configuration;

namespace Aras.MPP.Publishing
{
    [ConfigurationCollection(typeof(BaseUrlElement))]
    public class BaseUrlElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new BaseUrlElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((BaseUrlElement)element).Url;
        }
    }
}
