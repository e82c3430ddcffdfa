/*
 * Converts between OData JSON bodies and item XML. ToXML renames "@aras."-prefixed keys to "@" so
 * Json.NET reads them as attributes, and wraps the object in an Item root. It then maps the
 * odata.type and odata.id annotations to type and id attributes and turns language-suffixed
 * properties into i18n elements. ToJSON goes the other way: it finds the Result element of a SOAP
 * envelope when there is one and renames attribute keys from "@" back to "@aras.", so the two
 * methods mirror each other.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json;

namespace Aras.Server.Core.OData
{
    class MethodBodyConverter
    {

        /// <summary>
        /// Converts odata request body represented in oData JSON format to an XmlElement in Aras Item format.
        /// </summary>
        /// <param name="json">A JSON string to convert into an XmlElement</param>
        /// <returns>
        /// An XmlElement of the JSON string.
        /// </returns>
        /// <exception cref="System.ArgumentException">JSON is incorrect</exception>
        internal static XmlElement ToXML(string json)
        {
            var odataAnnScapeRegex = new Regex(@"\""(@aras\..*?)\"".*?:");
            var json1 = odataAnnScapeRegex.Replace(
                json,
                match => match.Value.Replace(@"@aras.", "@"));

            XmlDocument itemDocument;
            try
            {
                // Json.NET wraps the JSON object in a root element named Item, so DocumentElement
                // is that Item. Malformed JSON surfaces as ArgumentException carrying the reader's
                // message.
                itemDocument = JsonConvert.DeserializeXmlNode(json1, "Item", writeArrayAttribute: false);
            }
            catch (JsonReaderException ex)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid JSON format: \"{0}\"", ex.Message));
            }
            XmlElement singleResultElement = itemDocument.DocumentElement;
            if (singleResultElement.HasAttribute("odata.type"))
            {
                string attrValue = singleResultElement.GetAttribute("odata.type");
                // Takes the text after the last '#': "#Part" yields type Part, while a value with
                // no '#', or with nothing after it, is rejected.
                int index = attrValue.LastIndexOf('#');
                if (index != -1)
                {
                    var typeValue = attrValue.Substring(index + 1);
                    if (string.IsNullOrWhiteSpace(typeValue))
                    {
                        throw new ArgumentException("Incorrect @odata.type format");
                    }
                    singleResultElement.SetAttribute("type", typeValue);
                }
                else
                {
                    throw new ArgumentException("Incorrect @odata.type format");
                }
                singleResultElement.RemoveAttribute("odata.type");
            }
            if (singleResultElement.HasAttribute("odata.id"))
            {
                string idStr = singleResultElement.GetAttribute("odata.id");
                // Only the last '/'-separated segment is parsed: for "odata/Part('1A2B')" group 1
                // is Part and group 2 is 1A2B. This runs after the odata.type step, so its type
                // wins when both annotations are present.
                var regex = new Regex(@"(.*)\('(.*?)'\)");
                var idArr = idStr.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                Match match = regex.Match(idArr.Last());
                if (!match.Success)
                {
                    throw new ArgumentException("Incorrect @odata.id format");
                }
                singleResultElement.SetAttribute("id", match.Groups[2].Value);
                singleResultElement.SetAttribute("type", match.Groups[1].Value);
                singleResultElement.RemoveAttribute("odata.id");
            }
            var elementsWithLangAttribute = singleResultElement.SelectNodes("//*[contains(local-name(), '_x0040_aras.lang.')]");
            foreach (XmlElement element in elementsWithLangAttribute)
            {
                string lang = element.Name.Split(new char[] { '.' }).Last();
                XmlElement i18nNode = itemDocument.CreateElement(
                    "i18n:" + element.Name.Split(new string[] { "_x0040_aras.lang." }, StringSplitOptions.None).First(),
                    "http://www.aras.example/I18N");
                i18nNode.SetAttribute("xml:lang", lang);
                i18nNode.InnerText = element.InnerText;

                element.ParentNode.ReplaceChild(i18nNode, element);
            }

            return singleResultElement;
        }

        /// <summary>
        /// Convert XML to JSON format
        /// </summary>
        /// <param name="responseDocument"></param>
        /// <returns></returns>
        internal static string ToJSON(XmlDocument responseDocument)
        {
            // Envelope and Body are accepted either in the SOAP 1.1 envelope namespace or with no
            // namespace; Result itself must have no namespace.
            const string XPATH = "/*[local-name()='Envelope' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/*[local-name()='Body' and (namespace-uri()='http://schemas.xmlsoap.org/soap/envelope/' or namespace-uri()='')]/Result";
            var resultNode = responseDocument.SelectSingleNode(XPATH);

            string json;
            if (resultNode == null)
            {
                // Without a Result node, the whole document element is serialized, root name
                // included.
                json = JsonConvert.SerializeXmlNode(responseDocument.DocumentElement, Newtonsoft.Json.Formatting.None, false);
            }
            else
            {
                // Result text that is already JSON is returned as it is, skipping the annotation
                // renaming below.
                if (JSONBuilder.IsValidJSONString(resultNode.InnerText))
                {
                    return resultNode.InnerText;
                }
                json = JsonConvert.SerializeXmlNode(resultNode, Newtonsoft.Json.Formatting.None, omitRootObject: true);
            }
            // Json.NET writes attributes as "@"-prefixed keys; each such key gets @aras. instead,
            // so "@type": becomes "@aras.type":.
            var odataAnnRegex = new Regex(@"""(@[^""]*)"":");
            return odataAnnRegex.Replace(
                json,
                match => match.Value.Replace(@"@", "@aras."));
        }
    }
}
