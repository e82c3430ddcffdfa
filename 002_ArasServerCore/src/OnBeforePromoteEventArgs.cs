using System.Collections.Generic;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for the before promote event.
/// </summary>
public class OnBeforePromoteEventArgs
{
	/// <summary>
	/// Contains promoted item IDs and their lifecycle transition infos.
	/// </summary>
	public IDictionary<string, LifeCycleTransitionInfo> ItemTransitions { get; }

	/// <summary>
	/// The same dictionary the promote command uses, passed without copying.
	/// </summary>
	internal OnBeforePromoteEventArgs(IDictionary<string, LifeCycleTransitionInfo> itemTransitions)
	{
		ItemTransitions = itemTransitions;
	}
}
