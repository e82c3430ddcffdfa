/*
 * Serves a single client-side Method item by id. When IfGetItem is set, GetResponse reads the
 * method from the call context's client method cache instead of running a query. It builds one
 * Method ItemObject from that entry and serializes it into a new SOAP envelope. Otherwise it
 * returns the base cache-date metadata for type Method. Both paths return a
 * MetadataCachableResponse.
 */
namespace Aras.Server.Core
{
    using System.Xml;
    using Aras.Server.Core.Abstractions.Internal;

    internal class ClientMethodRequestController : ItemTypeRequestController
    {
        /// <summary>
        /// Written as the typeId attribute of the generated item.
        /// </summary>
        private const string ItemTypeId = "87879A09B8044DE380D59DF22DE1867F";
        internal ClientMethodRequestController(ICallContextInternal callContext, bool ifGet)
            : base(callContext, ifGet, string.Empty)
        {
            Type = "Method";
        }

        protected override IResponse GetResponse()
        {
            XmlDocument metadata = null;
            // 60 * 60 * 24 * 360 = 31,104,000, used as the cache timeout for both responses.
            var cacheTimeOut = 60 * 60 * 24 * 360;
            if (IfGetItem)
            {
                metadata = BaseXml.CreateNewXMLDocument();
                var soap = Soap.MakeBordersImplementation(metadata);

                string methodId = CCO.ContextII.Request.Query["id"];
                // The query id selects the cached entry and is also written back as the item's id
                // attribute.
                ClientMethodInfo clientMethodInfo = CCO.CacheClientMethods.GetClientMethod(methodId);

                var item = new Aras.Server.Core.Abstractions.Internal.ObjectModel.ItemObject();
                item.Attributes.Add("type", "Method");
                item.Attributes.Add("typeId", ItemTypeId);
                item.Attributes.Add("id", methodId);
                SetProperty(item, "name", clientMethodInfo.Name);
                SetProperty(item, "method_type", clientMethodInfo.MethodType);
                SetProperty(item, "method_code", clientMethodInfo.MethodCode);

                // write item to soap envelope
                using (var writer = soap.CreateNavigator().AppendChild())
                    Aras.Server.Core.ObjectModel.Serialization.Serialization.WriteToXmlWriter<Aras.Server.Core.Abstractions.Internal.ObjectModel.ItemObject>(writer, item);

                return new MetadataCachableResponse(metadata, cacheTimeOut, CCO.ContextII, CCO.Logger);
            }
            metadata = GetItemsMetadata();
            return new MetadataCachableResponse(metadata, cacheTimeOut, CCO.ContextII, CCO.Logger);
        }
        /// <summary>
        /// Each property is declared as a string definition on the item before Property(name) is
        /// used to set its value.
        /// </summary>
        private static void SetProperty(Aras.Server.Core.Abstractions.Internal.ObjectModel.ItemObject itemObject, string name, string value)
        {
            var definition = new Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic.PropertyDefinition<string>(name, false);
            itemObject.DefineProperty(definition);
            itemObject.Property(name).SetValue(value);
        }

        /// <summary>
        /// Builds a get for the current JavaScript Method with the query id, selecting only name,
        /// method_type and method_code. SecurityElement.Escape turns characters such as &lt; and '
        /// into entities, so the id stays inside its element.
        /// </summary>
        protected override string BuildRequestDom()
        {
            return "<AML>"
                 + "<Item type='Method' action='get' select='name,method_type,method_code'>"
                    + "<id>" + System.Security.SecurityElement.Escape(CCO.ContextII.Request.Query["id"]) + "</id>"
                    + "<is_current condition='eq'>1</is_current>"
                    + "<method_type condition='eq'>JavaScript</method_type>"
                 + "</Item>"
              + "</AML>";
        }
    }
}
