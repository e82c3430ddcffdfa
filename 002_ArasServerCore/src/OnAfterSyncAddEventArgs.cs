#nullable disable
using System.Collections.Generic;
using Aras.Server.Core.EventData;

namespace Aras.Server.Core;

/// <summary>
/// Contains data about AfterSyncAdd event.
/// </summary>
public class OnAfterSyncAddEventArgs : IEventArgs
{
	/// <summary>
	/// Sync add handles one item, so IdList always has exactly the single Id.
	/// </summary>
	internal OnAfterSyncAddEventArgs(string typeId, string id)
	{
		TypeId = typeId;
		Id = id;
		// A null id still gives a list with one null entry.
		IdList = new List<string> { id };
	}

	/// <summary>
	///  Watched item ItemType ID.
	/// </summary>
	public string TypeId { get; }

	/// <summary>
	/// Watched item ID.
	/// </summary>
	public string Id { get; }

	/// <summary>
	/// Contains watched item IDs *if this is an itemtype or Relationship IDs in case this is RelationshipType*/
	/// </summary>
	public IEnumerable<string> IdList { get; }
}
