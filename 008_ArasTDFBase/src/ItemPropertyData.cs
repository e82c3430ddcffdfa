/*
 * Parses and formats "source:name" descriptors that name an item property. Both parts are
 * lowercased, the source defaults to "item", and the name is checked as an XML name. Stringify
 * writes them back as "source:name".
 */
using System;
using System.Globalization;
using System.Xml;

namespace Aras.TDF.Base
{
    /// <summary>
    /// Represents the facility to parse and contain data about item property used by ItemPropertyDocumentElement.
    /// </summary>
    internal class ItemPropertyData
    {
        public string propertyName;
        public string propertySource;

        public ItemPropertyData(string propertyName, string propertySource)
        {
            this.propertyName = propertyName;
            this.propertySource = propertySource;
        }

        public ItemPropertyData() : this(String.Empty, String.Empty) {}

        public ItemPropertyData(string propertyData)
        {
           ParseFromString(propertyData);
        }

        public void ParseFromString(string propertyData)
        {
            if (!String.IsNullOrEmpty(propertyData))
            {
                // For example, "ItemType:Name" gives source "itemtype" and name "name", while
                // "Name" gives source "item" and name "name". With any other number of colons,
                // such as "a:b:c", the whole lowercased string becomes the name and the source is
                // "item".
                string[] sourceArgs = propertyData.Split(new char[] {':'});
                bool isPartsExist = sourceArgs.Length == 2;
                string propertyNameIntermediate = isPartsExist
                                                      ? sourceArgs[1].ToLowerInvariant()
                                                      : propertyData.ToLowerInvariant();

                propertySource = isPartsExist ? sourceArgs[0].ToLowerInvariant() : "item";
                // XmlConvert.VerifyName throws XmlException for a name that is not a valid XML
                // name, such as one containing a space. "item:" yields an empty name without a
                // check.
                propertyName = !String.IsNullOrEmpty(propertyNameIntermediate)
                                   ? XmlConvert.VerifyName(propertyNameIntermediate)
                                   : String.Empty;
            }
            else
            {
                // Null or empty input leaves both parts empty, so Stringify then returns ":".
                propertySource = "";
                propertyName = String.Empty;
            }
        }

        public string Stringify()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", propertySource, propertyName);
        }
    }
}
