#nullable disable
using System.Collections.Generic;
using Aras.Server.Core.EventData;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for the before update event.
/// </summary>
public class OnBeforeUpdateEventArgs : IEventArgs
{
	
	/// <summary>
	/// No TypeId is carried; IdList is kept by reference.
	/// </summary>
	internal OnBeforeUpdateEventArgs(string id, IList<string> allIdsToProcess)
	{
		Id = id;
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
