using System.Collections.Generic;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for the after version event.
/// </summary>
public class AfterVersionEventArgs
{
	/// <summary>
	/// NewItemsIds is the map's Values view, not a copy, so it follows any later change to the map.
	/// </summary>
	internal AfterVersionEventArgs(string typeId, string newItemId, IReadOnlyDictionary<string, string> oldIdsNewIdsMap)
	{
		TypeId = typeId;
		NewItemId = newItemId;
		OldIdsNewIdsMap = oldIdsNewIdsMap;
		NewItemsIds = oldIdsNewIdsMap.Values;
	}

	/// <summary>
	/// Gets the type id associated with the new item version.
	/// </summary>
	public string TypeId { get; }

	/// <summary>
	/// Gets the id of the new item version.
	/// </summary>
	public string NewItemId { get; }
	
	/// <summary>
	/// Gets the dictionary with the old items' ids as keys and new items' ids as values.
	/// </summary>
	public IReadOnlyDictionary<string, string> OldIdsNewIdsMap { get; }

	/// <summary>
	/// Gets the ids of the new ìtem versions.
	/// </summary>
	public IEnumerable<string> NewItemsIds { get; }
}
