/*
 * Change tracking around item actions: BeforeAction returns an action state, and AfterAction for
 * the same action, item type and ids takes that state back, so the two calls bracket an action.
 */
using System.Collections.Generic;
using Aras.Server.Core.ChangeTracker;

namespace Aras.Server.Core.Abstractions.Internal
{
	internal interface IChangeTrackerBase
	{
		/// <summary>
		/// trackOptions defaults to All, which is History and DerivedRelationships combined.
		/// </summary>
		IActionState BeforeAction(Actions action, ItemTypeInfo itemType, string[] idlist, TrackOptions trackOptions = TrackOptions.All);

		void AfterAction(Actions action, ItemTypeInfo itemType, string[] idlist, ActionCommentParams actParams, IActionState actionState);

		void FlushTracks();

		void CreateTemporaryUnidrRelationships(ItemTypeInfo itemType, Dictionary<string, string> newIdByOldId);
	}
}
