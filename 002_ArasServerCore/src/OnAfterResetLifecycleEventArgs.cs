using System.Collections.Generic;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for the after reset lifecycle event.
/// </summary>
public class OnAfterResetLifecycleEventArgs
{
	/// <summary>
	/// Contains reset item ids and their reset info.
	/// </summary>
	public IDictionary<string, ResetDefaultLifecycleInfo> ItemResetInfoDict { get; }
	/// <summary>
	/// Gets the lifecycle reset type.
	/// </summary>
	public ResetDefaultLifecycleInfo.LifecycleResetType LifecycleResetType { get; }

	/// <summary>
	/// Keys are item ids; the reset type applies to every entry in the dictionary.
	/// </summary>
	internal OnAfterResetLifecycleEventArgs(IDictionary<string, ResetDefaultLifecycleInfo> itemResetInfoDict,
		ResetDefaultLifecycleInfo.LifecycleResetType lifecycleResetType)
	{
		// The dictionary is stored by reference, so changes made by handlers are seen by the
		// caller.
		ItemResetInfoDict = itemResetInfoDict;
		LifecycleResetType = lifecycleResetType;
	}
}
