/*
 * Completes an xPropertyDefinition update by pairing the settings captured before the update with
 * the new settings in the request. XPropertyDefinitionBeforeUpdate stores the old PropertyInfo in
 * request state under the item id; Main takes and removes it, builds an XPropertyColumn from the
 * request item and hands both to the xProperties service, which applies the change to the physical
 * columns. Unlike the add handler, the column built here also carries the default value.
 */
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class XPropertyDefinitionAfterUpdate : IInternalMethod
    {
        private readonly IContextState _requestState;
        private readonly IErrorLookup _errorLookup;
        private readonly IXProperties _xProperties;

        // constructor.
        public XPropertyDefinitionAfterUpdate(IContextState requestState, IErrorLookup errorLookup, IXProperties xProperties)
        {
            _requestState = requestState;
            _errorLookup = errorLookup;
            _xProperties = xProperties;
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            // The event id is the key under which the before-update handler stored the old
            // PropertyInfo, so both handlers must see the same item id.
            string id = ((OnAfterUpdateEventArgs)eventData).Id;
            var originalPropertyInfo = (PropertyInfo)_requestState[id];
            // The entry is removed before the request item is read, so it is gone from request
            // state even if building the column throws.
            _requestState.Remove(id);
            XPropertyColumn column = GetXPropertyColumn(inDom);

            // update physical columns in the table.
            _xProperties.XPropertyDefinitionAfterUpdate(originalPropertyInfo, column);
        }

        /// <summary>
        /// Numeric settings that are missing or not integers become null, e.g. prec "10" gives 10
        /// and prec "" gives null.
        /// </summary>
        private XPropertyColumn GetXPropertyColumn(XmlDocument inDom)
        {
            XmlElement node = Soap.GetNotNullRequestItem(inDom, _errorLookup);
            string storedLengthTxt = XmlItem.GetItemProperty(node, "stored_length");
            string precTxt = XmlItem.GetItemProperty(node, "prec");
            string scaleTxt = XmlItem.GetItemProperty(node, "scale");

            int tempInt;
            int? storedLength = int.TryParse(storedLengthTxt, out tempInt) ? tempInt : null;
            int? precision = int.TryParse(precTxt, out tempInt) ? tempInt : null;
            int? scale = int.TryParse(scaleTxt, out tempInt) ? tempInt : null;

            return new XPropertyColumn(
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

                IsIndexed = GetBooleanValue("is_indexed", node),
                IsRequired = GetBooleanValue("is_required", node),
                ReadOnly = GetBooleanValue("readonly", node),
                DefaultValue = XmlItem.GetItemProperty(node, "default_value")
            };
        }

        /// <summary>
        /// Ordinal comparison with "1": only that exact text is true, while "true", " 1" or a
        /// missing value give false.
        /// </summary>
        private static bool GetBooleanValue(string propName, XmlElement item)
        {
            return string.Equals(XmlItem.GetItemProperty(item, propName), "1", System.StringComparison.Ordinal);
        }
    }
}
