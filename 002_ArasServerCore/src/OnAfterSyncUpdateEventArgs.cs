#nullable disable
using System.Collections.Generic;
using Aras.Server.Core.EventData;

namespace Aras.Server.Core;

/// <summary>
/// Contains data about AfterSyncUpdate event.
/// </summary>
public class OnAfterSyncUpdateEventArgs : IEventArgs
{
	/// <summary>
	/// The id array is copied, so later changes to the array do not reach IdList; a null array
	/// throws here.
	/// </summary>
	internal OnAfterSyncUpdateEventArgs(string typeId, string id, string[] idsToUpdate)
	{
		TypeId = typeId;
		Id = id;
		IdList = new List<string>(idsToUpdate);
	}

	/// <summary>
	/// Gets the ItemType ID of the watched item .
	/// </summary>
	/// <value> ItemType ID </value>
	public string TypeId { get; }

	/// <summary>
	/// Gets the Watched item ID.
	/// </summary>
	public string Id { get; }

	/// <summary>
	/// Contains watched item IDs *if this is an itemtype or Relationship IDs in case this is RelationshipType*/
	/// </summary>
	public IEnumerable<string> IdList { get; }
}
