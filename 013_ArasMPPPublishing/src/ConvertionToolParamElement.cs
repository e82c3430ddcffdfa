/*
 * Configuration element with a required path attribute that can be read and written; the converter
 * passes this path to the Prince object it builds for PDF output.
 */
using System.Configuration;

namespace Aras.MPP.Publishing
{
    public class ConvertionToolParamElement : ConfigurationElement
    {
        private const string PropertyName = "path";

        [ConfigurationProperty(PropertyName, IsRequired = true)]
        public string Path
        {
            get
            {
                return (string)this[PropertyName];
            }
            set
            {
                this[PropertyName] = value;
            }
        }
    }
}
