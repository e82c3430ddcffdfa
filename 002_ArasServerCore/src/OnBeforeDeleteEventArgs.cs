#nullable disable
using System.Collections.Generic;
using Aras.Server.Core.EventData;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for OnBeforeDelete event.
/// </summary>
public class OnBeforeDeleteEventArgs : IEventArgs
{
	/// <summary>
	/// IdList is the caller's list itself and is not copied.
	/// </summary>
	internal OnBeforeDeleteEventArgs(string id, IList<string> allIdsToProcess)
	{
		Id = id;
		// Changes to this list are seen by the delete command that shares it.
		IdList = allIdsToProcess;
	}

	/// <summary>
	/// Watched item ID.
	/// </summary>
	public string Id { get; }

	/// <summary>
	/// Contains watched item IDs *if this is an itemtype or Relationship IDs in case this is RelationshipType*/
	/// </summary>
	public IEnumerable<string> IdList { get; }
}
