/*
 * Returns the properties available to a query item. It reads item_type and ref_id from the request
 * item and asks a MacPolicyPropertiesProvider, built from the property, xProperties and permission
 * caches, for the matching properties. Each property model is mapped to a
 * qry_QueryItemAvailableProperty item, and the collected items are written into outDom.
 */
using Aras.IOM;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.QueryBuilder.DataModel;
using Aras.Server.Core.Abstractions.Internal;
using System.Linq;
using System.Xml;

namespace Aras.Server.Core
{
	internal class GetAvailableProperties : IInternalMethod
	{
		private readonly Innovator _innovator;
		private readonly ICacheProperties _cacheProperties;
		private readonly IErrorLookup _errorLookup;
		private readonly IXProperties _xProperties;
		private readonly ICachePermissions _permissionsCache;
		private const string QueryItemAvailablePropertyTypeName = "qry_QueryItemAvailableProperty";

		public GetAvailableProperties(
			IServerConnection serverConnection,
			ICacheProperties cacheProperties,
			IXProperties xProperties,
			ICachePermissions permissionsCache,
			IErrorLookup errorLookup)
		{
			_cacheProperties = cacheProperties;
			_errorLookup = errorLookup;
			_xProperties = xProperties;
			_permissionsCache = permissionsCache;
			_innovator = new Innovator(serverConnection);
		}

		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			var policyPropertiesProvider = new MacPolicyPropertiesProvider(_cacheProperties, _xProperties, _permissionsCache);

			var requestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
			var item = _innovator.newItem();
			// The request node is attached to an Item only so that getProperty can read its
			// fields.
			item.dom = inDom;
			item.node = requestItem;
			var itemType = item.getProperty("item_type");
			var refId = item.getProperty("ref_id");
			var queryModel = new QueryItemModel(itemType, refId);

			// Aggregate starts from an empty seed item and appends each mapped item to it,
			// producing a single item collection.
			var items = policyPropertiesProvider
				.GetAvailableProperties(queryModel)
				.Select(propertyModel => MapQueryItemAvailableProperty(propertyModel))
				.Aggregate(_innovator.newItem(), (a, item) =>
				{
					a.appendItem(item);
					return a;
				});

			// The empty seed sits at index 0, so it is removed here and only the mapped properties
			// remain.
			items.removeItem(items.getItemByIndex(0));
			// outDom is replaced as a whole with the result XML; when outDom is null the result is
			// dropped.
			if (outDom != null && items.dom != null)
			{
				outDom.LoadXml(items.dom.OuterXml);
			}
		}

		/// <summary>
		/// Copies the model's id, name, label, data type and both ref ids onto a new item of the
		/// available-property type.
		/// </summary>
		private Item MapQueryItemAvailableProperty(QueryItemPropertyModel propertyModel)
		{
			var qryItemAvProperty = _innovator.newItem(QueryItemAvailablePropertyTypeName);
			qryItemAvProperty.setID(propertyModel.Id);
			qryItemAvProperty.setProperty("name", propertyModel.Name);
			qryItemAvProperty.setProperty("label", propertyModel.Label);
			qryItemAvProperty.setProperty("data_type", propertyModel.DataType);
			qryItemAvProperty.setProperty("ref_id", propertyModel.RefId);
			qryItemAvProperty.setProperty("query_item_ref_id", propertyModel.QueryItemRefId);

			return qryItemAvProperty;
		}
	}
}
