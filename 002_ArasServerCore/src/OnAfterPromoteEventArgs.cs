using System.Collections.Generic;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for the after promote event.
/// </summary>
public class OnAfterPromoteEventArgs
{
	/// <summary>
	/// Contains promoted item IDs and their lifecycle transition infos.
	/// </summary>
	public IDictionary<string, LifeCycleTransitionInfo> ItemTransitions { get; }

	/// <summary>
	/// The dictionary is stored as is and remains writable through the IDictionary interface.
	/// </summary>
	internal OnAfterPromoteEventArgs(IDictionary<string, LifeCycleTransitionInfo> itemTransitions)
	{
		ItemTransitions = itemTransitions;
	}
}
