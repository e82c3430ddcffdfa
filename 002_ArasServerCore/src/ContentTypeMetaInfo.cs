/*
 * Mutable pair of a content type id and its linked item type id, filled in by ContentTypeList.
 */
namespace Aras.Server.Core 
{
	
	internal class ContentTypeMetaInfo
	{
        public string Id { get; set; }
		public string LinkedItemTypeId { get; set; }
		
		public ContentTypeMetaInfo()
		{
		}
	}
}
