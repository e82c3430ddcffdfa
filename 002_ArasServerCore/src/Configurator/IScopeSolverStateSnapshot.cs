using MinisatSolver.NET;

namespace Aras.Server.Core.Configurator
{
	/// <summary>
	/// Solver state of a scope together with the boolean variables of its terms, cached on the scope.
	/// </summary>
	internal interface IScopeSolverStateSnapshot : ISolverStateSnapshot
	{
	}
}
