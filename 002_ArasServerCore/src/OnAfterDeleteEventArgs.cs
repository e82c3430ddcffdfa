#nullable disable
using System.Collections.Generic;
using Aras.Server.Core.EventData;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for OnAfterDelete event.
/// </summary>
public class OnAfterDeleteEventArgs : IEventArgs
{
	/// <summary>
	/// Only the server creates this; IdList is the list passed in, not a copy.
	/// </summary>
	internal OnAfterDeleteEventArgs(string id, IList<string> allIdsToProcess)
	{
		Id = id;
		// Handlers receive the same list instance the delete command goes on to process.
		IdList = allIdsToProcess;
	}

	/// <summary>
	///  Watched item ID.
	/// </summary>
	public string Id { get; }

	/// <summary>
	/// Contains watched item IDs *if this is an itemtype or Relationship IDs in case this is RelationshipType*/
	/// </summary>
	public IEnumerable<string> IdList { get; }
}
