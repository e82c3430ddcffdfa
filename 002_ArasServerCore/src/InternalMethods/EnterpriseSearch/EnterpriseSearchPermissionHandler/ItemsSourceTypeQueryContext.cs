using System.Collections.Generic;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
{
	/// <summary>
	///		It represents context for runtime query object which gets list of dependent items id`s.
	///		It may be for pages of items (if the need to get permission to dependent items themselves) or another objects.
	/// </summary>
	internal class ItemsSourceTypeQueryContext
	{
		public ItemsSourceTypeQueryContext(IEnumerable<string> originIdList, ItemTypeInfo originType, ItemTypeInfo sourceType, int pageBeginNumber, int pageEndNumber)
		{
			OriginIdList = originIdList;
			SourceType = sourceType;
			OriginType = originType;
			PageBeginNumber = pageBeginNumber;
			PageEndNumber = pageEndNumber;
		}

		public IEnumerable<string> OriginIdList { get; }
		
		public ItemTypeInfo SourceType { get; }

		public ItemTypeInfo OriginType { get; }

		public int PageBeginNumber { get; }

		public int PageEndNumber { get; }
	}
}
