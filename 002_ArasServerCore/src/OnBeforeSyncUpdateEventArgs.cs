#nullable disable
using System.Collections.Generic;
using Aras.Server.Core.EventData;

namespace Aras.Server.Core;

/// <summary>
/// Contains data about BeforeSyncUpdate event.
/// </summary>
public class OnBeforeSyncUpdateEventArgs : IEventArgs
{
	/// <summary>
	/// The caller's list is kept as is, unlike the after-sync-update args, which copy the ids.
	/// </summary>
	internal OnBeforeSyncUpdateEventArgs(string typeId, string itemId, IList<string> allIdsToProcess)
	{
		TypeId = typeId;
		Id = itemId;
		IdList = allIdsToProcess;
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
