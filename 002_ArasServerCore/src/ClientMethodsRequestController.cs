/*
 * Serves every client-side Method at once. With IfGetItem set, GetResponse takes the full list
 * from the call context's client method cache. It turns each entry into a Method ItemObject
 * carrying its id, name, method_type and method_code, and serializes the whole list into one SOAP
 * envelope. Otherwise GetItemsMetadata answers with only the last-modified date of client methods.
 */
namespace Aras.Server.Core
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml;
    using Aras.Server.Core;
    using Aras.Server.Core.Abstractions.Internal;

    internal class ClientMethodsRequestController : ItemTypeRequestController
    {
        /// <summary>
        /// Written as the typeId attribute on each item in the list.
        /// </summary>
        private const string ItemTypeId = "87879A09B8044DE380D59DF22DE1867F";
        internal ClientMethodsRequestController(ICallContextInternal callContext, bool ifGet)
            : base(callContext, ifGet, string.Empty)
        {
            Type = "Method";
        }

        protected override IResponse GetResponse()
        {
            XmlDocument metadata = null;
            // 31,104,000 (60 * 60 * 24 * 360), used for both the list response and the date
            // response.
            var cacheTimeOut = 60 * 60 * 24 * 360;
            if (IfGetItem)
            {
                metadata = BaseXml.CreateNewXMLDocument();
                var soap = Soap.MakeBordersImplementation(metadata);

                var clientMethodsList = CCO.CacheClientMethods.GetClientMethods();

                var itemObjectList = new List<Aras.Server.Core.Abstractions.Internal.ObjectModel.ItemObject>();

                // Items are added in the cache's enumeration order.
                foreach (ClientMethodInfo clientMethodInfo in clientMethodsList.ClientMethods)
                {
                    var item = new Aras.Server.Core.Abstractions.Internal.ObjectModel.ItemObject();
                    item.Attributes.Add("type", "Method");
                    item.Attributes.Add("typeId", ItemTypeId);
                    item.Attributes.Add("id", clientMethodInfo.Id);
                    SetProperty(item, "name", clientMethodInfo.Name);
                    SetProperty(item, "method_type", clientMethodInfo.MethodType);
                    SetProperty(item, "method_code", clientMethodInfo.MethodCode);
                    itemObjectList.Add(item);
                }

                // write item to soap envelope
                using (var writer = soap.CreateNavigator().AppendChild())
                    Aras.Server.Core.ObjectModel.Serialization.Serialization.WriteToXmlWriter<Aras.Server.Core.Abstractions.Internal.ObjectModel.ItemObject>(writer, itemObjectList);

                return new MetadataCachableResponse(metadata, cacheTimeOut, CCO.ContextII, CCO.Logger);
            }
            metadata = GetItemsMetadata();
            return new MetadataCachableResponse(metadata, cacheTimeOut, CCO.ContextII, CCO.Logger);
        }
        /// <summary>
        /// Declares a string property definition on the item, then sets its value through
        /// Property(name).
        /// </summary>
        private static void SetProperty(Aras.Server.Core.Abstractions.Internal.ObjectModel.ItemObject itemObject, string name, string value)
        {
            var definition = new Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic.PropertyDefinition<string>(name, false);
            itemObject.DefineProperty(definition);
            itemObject.Property(name).SetValue(value);
        }

        /// <summary>
        /// Replaces the base cache-date packing: the SOAP body holds just the client-methods
        /// last-modified date. It is written with the invariant culture as yyyy-MM-ddTHH:mm:ss.ff,
        /// so it has two fractional-second digits and does not vary with the server locale.
        /// </summary>
        protected override XmlDocument GetItemsMetadata()
        {
            var metadata = BaseXml.CreateNewXMLDocument();
            var soap = Soap.MakeBordersImplementation(metadata);

            var lastModifiedDate =
                   CCO.CacheDates.GetLastModifiedClientMethodsDate().ToString("yyyy-MM-ddTHH:mm:ss.ff", CultureInfo.InvariantCulture);
            Aras.Net.XmlHelper.SetInnerXml(soap, lastModifiedDate);

            return metadata;
        }
   }
}
