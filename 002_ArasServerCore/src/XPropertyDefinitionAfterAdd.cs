/*
 * Reads the newly added xPropertyDefinition from the request item, turns its column settings into
 * an XPropertyColumn and passes it to the xProperties service, which adds the matching database
 * columns. Stored length, precision and scale are optional here: text that does not parse as an
 * integer becomes null instead of failing. The private permission behavior text is parsed as an
 * enum name, so an unknown value throws out of Main before any column is added.
 */
using System.Data.Common;
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Data.SqlClient;

namespace Aras.Server.Core
{
    internal class XPropertyDefinitionAfterAdd : IInternalMethod
    {
        private readonly IErrorLookup _errorLookup;
        private readonly IXProperties _xProperties;

        // constructor.
        public XPropertyDefinitionAfterAdd(IErrorLookup errorLookup, IXProperties xProperties)
        {
            _errorLookup = errorLookup;
            _xProperties = xProperties;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            XmlElement node = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            string storedLengthTxt = XmlItem.GetItemProperty(node, "stored_length");
            string precTxt = XmlItem.GetItemProperty(node, "prec");
            string scaleTxt = XmlItem.GetItemProperty(node, "scale");

            int tempInt;
            // TryParse gives null for missing or non-numeric text, so "32" becomes 32 while "" or
            // "abc" becomes null and is not rejected at this point.
            int? storedLength = int.TryParse(storedLengthTxt, out tempInt) ? tempInt : null;
            int? precision = int.TryParse(precTxt, out tempInt) ? tempInt : null;
            int? scale = int.TryParse(scaleTxt, out tempInt) ? tempInt : null;

            var columnInfo = new XPropertyColumn(
                XmlItem.GetItemProperty(node, "name"),
                XmlItem.GetItemProperty(node, "data_type"))
            {
                Id = XmlItem.GetItemProperty(node, "id"),
                Name = XmlItem.GetItemProperty(node, "name"),

                StoredLength = storedLength,
                Precision = precision,
                Scale = scale,
                PrivatePermissionBehavior = (PrivatePermissionBehavior)System.Enum.Parse(typeof(PrivatePermissionBehavior),
                    XmlItem.GetItemProperty(node, "private_permission_behavior")
                    .ToString(CultureInfo.InvariantCulture)
                    .Replace(" ", string.Empty)),

                IsIndexed = XmlItem.GetItemProperty(node, "is_indexed") == "1",
                IsRequired = XmlItem.GetItemProperty(node, "is_required") == "1",
                ReadOnly = XmlItem.GetItemProperty(node, "readonly") == "1"
            };

            // Add columns to database
            _xProperties.AddXPropertyDefinitionColumns(columnInfo, 100);
        }
    }
}
