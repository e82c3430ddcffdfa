using System.Collections.Generic;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for OnAfterCopy event.
/// </summary>
public class OnAfterCopyEventArgs
{
	/// <summary>
	/// Initializes a new instance of the <see cref="OnAfterCopyEventArgs" /> class.
	/// </summary>
	/// <param name="copyResults">The copy results.</param>
	public OnAfterCopyEventArgs(Dictionary<string, CopiedItemInfo> copyResults)
	{
		// Stores the caller's dictionary itself; handlers that change it change the shared
		// results.
		CopyResults = copyResults;
	}

	/// <summary>
	/// Contains collection of copy results structures where key is original item ID and value contains copied item info.
	/// </summary>
	public Dictionary<string, CopiedItemInfo> CopyResults { get; }
}
