#nullable disable
using System.Collections.Generic;
using Aras.Server.Core.EventData;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for the after update event.
/// </summary>
public class OnAfterUpdateEventArgs
{
	/// <summary>
	/// Unlike AfterVersionEventArgs, NewItemsIds is computed from the map on each read.
	/// </summary>
	internal OnAfterUpdateEventArgs(string typeId,
		string id, IReadOnlyDictionary<string, string> oldIdsNewIdsMap)
	{
		TypeId = typeId;
		Id = id;
		OldIdsNewIdsMap = oldIdsNewIdsMap;
	}

	/// <summary>
	/// Gets the type id associated with the new item version.
	/// </summary>
	public string TypeId { get; }

	/// <summary>
	/// Gets the id of the new item version.
	/// </summary>
	public string Id { get; }

	/// <summary>
	/// Gets the ids of the new item versions.
	/// </summary>
	public IEnumerable<string> NewItemsIds { get => OldIdsNewIdsMap.Values; }

	/// <summary>
	/// Gets the dictionary with the old items' ids as keys and new items' ids as values.
	/// </summary>
	public IReadOnlyDictionary<string, string> OldIdsNewIdsMap { get; }
}
