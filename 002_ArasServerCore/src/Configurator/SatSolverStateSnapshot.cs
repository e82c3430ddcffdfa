/*
 * Pairs a solver state snapshot with a set of term boolean ids so both are kept and released
 * together.
 */
using MinisatSolver.NET;
using System.Collections.Generic;

namespace Aras.Server.Core.Configurator
{
	internal sealed class SatSolverStateSnapshot : ISolverStateSnapshot
	{
		internal ISolverStateSnapshot SolverStateSnapshot { get; private set; }

		internal HashSet<string> ComplementaryTermBooleanIds { get; private set; }

		internal SatSolverStateSnapshot(ISolverStateSnapshot solverStateSnapshot,
			HashSet<string> complementaryTermBooleanIds)
		{
			SolverStateSnapshot = solverStateSnapshot;
			ComplementaryTermBooleanIds = complementaryTermBooleanIds;
		}

		public void Dispose()
		{
			// The null-conditional call makes a second Dispose call do nothing once the reference
			// has been cleared.
			SolverStateSnapshot?.Dispose();
			SolverStateSnapshot = null;
			ComplementaryTermBooleanIds = null;
		}
	}
}
