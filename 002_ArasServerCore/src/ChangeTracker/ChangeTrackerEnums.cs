/*
 * Actions names the tracked operations; TrackOptions is a flag set in which All is History plus
 * DerivedRelationships.
 */
using System;

namespace Aras.Server.Core.ChangeTracker
{
	internal enum Actions
	{
		Add = 0,
		Update = 1,
		Promote = 2,
		ResetLifeCycleState = 3,
		SetDefaultLifecycle = 4,
		Delete = 5,
	}

	[Flags]
	internal enum TrackOptions
	{
		History = 1,
		DerivedRelationships = 2,
		All = 3,
	}
}
