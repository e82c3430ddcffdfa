#nullable disable
using System.Collections.Generic;

namespace Aras.Server.Core;

/// <summary>
/// Contains data required for BeforeSyncPurge event.
/// </summary>
public class OnBeforeSyncPurgeEventArgs
{
	/// <summary>
	/// Before purge carries no single Id, only the type and the ids being processed.
	/// </summary>
	internal OnBeforeSyncPurgeEventArgs(string typeId, IList<string> idsToProcess)
	{
		TypeId = typeId;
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
