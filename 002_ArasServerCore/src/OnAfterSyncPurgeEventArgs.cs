#nullable disable
using System.Collections.Generic;

namespace Aras.Server.Core;

/// <summary>
/// Contains data required for AfterSyncPurge server event.
/// </summary>
public class OnAfterSyncPurgeEventArgs
{
	/// <summary>
	/// Purge has no single watched Id; only the type and the full id list are carried.
	/// </summary>
	internal OnAfterSyncPurgeEventArgs(string typeId, IList<string> idsToProcess)
	{
		TypeId = typeId;
		// The caller's list is kept by reference.
		IdList = idsToProcess;
	}

	/// <summary>
	/// Gets the ItemType ID of the watched item .
	/// </summary>
	/// <value> ItemType ID </value>
	public string TypeId { get; }

	/// <summary>
	/// Gets the ids processed by the current command. .
	/// </summary>
	public IEnumerable<string> IdList { get; }
}
