#nullable disable
using Aras.Server.Core.EventData;
using System.Collections.Generic;

namespace Aras.Server.Core;

/// <summary>
/// Provides data for OnAfterAdd event.
/// </summary>
public class OnAfterAddEventArgs : IEventArgs
{
	/// <summary>
	/// Initializes a new instance of the <see cref="OnAfterAddEventArgs" /> class.
	/// </summary>
	/// <param name="typeId">The type id.</param>
	/// <param name="id">The id.</param>
	/// <param name="idListToProcess">The id list to process.</param>
	/// <param name="relatedId">The related id.</param>
	public OnAfterAddEventArgs(string typeId, string id, IList<string> idListToProcess, string relatedId)
	{
		// IdList keeps a reference to the caller's list, not a copy.
		TypeId = typeId;
		Id = id;
		IdList = idListToProcess;
		RelatedId = relatedId;
	}

	/// <summary>
	/// Contains watched item IDs *if this is an itemtype or Relationship IDs in case this is RelationshipType*/
	/// </summary>
	public IEnumerable<string> IdList { get; }

	/// <summary>
	/// Watched item ItemType ID.
	/// </summary>
	public string TypeId { get; }

	/// <summary>
	/// Internal, so custom handlers cannot read the related id.
	/// </summary>
	internal string RelatedId { get; }

	/// <summary>
	/// Watched item ID.
	/// </summary>
	public string Id { get; }
}
