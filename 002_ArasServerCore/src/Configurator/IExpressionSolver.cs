using System;

namespace Aras.Server.Core.Configurator
{
  /// <summary>
  /// Interface for a solver.
  /// </summary>
  internal interface IExpressionSolver : ISolver, IDisposable
  {
    /// <summary>
    /// Initialization the solver instance.
    /// </summary>
    /// <param name="expression">The initial expression.</param>
    /// <returns>The initialized instance.</returns>
    IExpressionSolver Init(ExpressionBase expression);
  }
}
