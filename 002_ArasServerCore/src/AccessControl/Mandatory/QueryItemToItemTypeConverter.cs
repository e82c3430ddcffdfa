/*
 * Resolves an item type from a query item alias: CurrentItem reuses the context's item type,
 * CurrentUser looks the given id up in the item type cache.
 */
using System;

namespace Aras.Server.Core.AccessControl.Mandatory
{
	internal class QueryItemToItemTypeConverter : IQueryItemToItemTypeConverter
	{
		private readonly ICacheItemType _cacheItemType;

		public QueryItemToItemTypeConverter(ICacheItemType itemTypeCache)
		{
			_cacheItemType = itemTypeCache;
		}

		public ItemTypeInfo ConvertToItemTypeInfo(string queryItemAlias,
			string queryItemItemTypeId, MethodGeneratorContext context)
		{
			// Aliases match case-sensitively and the id is ignored here; any other alias throws
			// InvalidOperationException.
			if ("CurrentItem".Equals(queryItemAlias, StringComparison.Ordinal))
			{
				return context.ItemTypeInfo;
			}

			if ("CurrentUser".Equals(queryItemAlias, StringComparison.Ordinal))
			{
				return _cacheItemType.GetItemType(CriteriaType.Id, queryItemItemTypeId);
			}

			throw new InvalidOperationException(
				FormattableString.Invariant($"Unknown alias: {queryItemAlias}"));
		}
	}
}
