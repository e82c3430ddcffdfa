/*
 * Holds one relationship type's name together with its source and related ItemType names and ids,
 * as produced by ItemTypeLoader and searched by name when item-to-item relationship tables are
 * resolved.
 */
namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Relationship type information.
	/// </summary>
	internal class RelationshipTypeLiteInfo
	{
		internal RelationshipTypeLiteInfo(string relationshipTypeName, string sourceItemTypeName, string sourceItemTypeId, string relatedItemTypeName, string relatedItemTypeId)
		{
			RelationshipTypeName = relationshipTypeName;
			SourceItemTypeName = sourceItemTypeName;
			SourceItemTypeId = sourceItemTypeId;
			RelatedItemTypeName = relatedItemTypeName;
			RelatedItemTypeId = relatedItemTypeId;
		}


		internal string RelationshipTypeName { get; }
		internal string SourceItemTypeName { get; }
		internal string SourceItemTypeId { get; }
		internal string RelatedItemTypeName { get; }
		internal string RelatedItemTypeId { get; }
	}
}
