namespace Aras.Server.Core.Configurator
{
  /// <summary>
  /// Core module for manipulation with the Scopes.
  /// </summary>
  internal interface IConfiguratorModule
  {
    /// <summary>
    /// Creates the solver.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <returns>Solver instance</returns>
    IScopeSolver CreateSolver(Scope scope);

    /// <summary>
    /// Creates the solver.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="supportExtendedTermForms">
    /// If 'true' then 'NOT' and 'XOR' are supported
    /// </param>
    /// <returns>Solver instance</returns>
    IScopeSolver CreateSolver(
      Scope scope,
      bool supportExtendedTermForms);
  }
}
