/*
 * Answers whether a named item type defines a property with a given name. The type is looked up by
 * name in the item-type cache, and its properties are fetched through the property cache.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;

	internal sealed class DoesItemTypeHavePropertyHandler : IActionHandler<DoesItemTypeHaveProperty, bool>
	{
		private readonly ICacheItemType _cacheItemType;
		private readonly ICacheProperties _cacheProperties;

		public DoesItemTypeHavePropertyHandler(
				ICacheItemType _cacheItemType,
				ICacheProperties _cacheProperties)
			{
			this._cacheItemType = _cacheItemType;
			this._cacheProperties = _cacheProperties;
		}

		public bool Invoke(DoesItemTypeHaveProperty action)
		{
			var itemTypeName = action.ItemTypeNm;
			var propName = action.PropNm;

			ItemTypeInfo itemTypeInfo = _cacheItemType.TryGetItemType(CriteriaType.Name, itemTypeName);
			// An unknown type name yields no properties, so the answer is false rather than an
			// exception. Names compare ordinally, so "Name" and "name" differ.
			IEnumerable<PropertyInfo> properties = itemTypeInfo is null
				? null
				: itemTypeInfo.GetProperties(_cacheProperties);

			return (properties ?? Enumerable.Empty<PropertyInfo>()).Any(p => string.Equals(p.Name, propName, StringComparison.Ordinal));
		}
	}
}
