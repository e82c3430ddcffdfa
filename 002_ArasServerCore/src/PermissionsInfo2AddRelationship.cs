namespace Aras.Server.Core
{
	using Aras.IOME;

	/// <summary>
	/// This class is used to pass relationship data that is necessary at permissions checking
	/// from the AddRelationship to the AddItem.
	/// </summary>
	internal class PermissionsInfo2AddRelationship
	{
		/// <summary>
		/// Set together from the relationship's source so AddItem can check permissions against the
		/// parent item.
		/// </summary>
		internal string SourceId;
		internal string SourceTypeId;

		internal PermissionsInfo2AddRelationship(string sourceId, string sourceTypeId)
		{
			this.SourceId = sourceId;
			this.SourceTypeId = sourceTypeId;
		}
	}
}
