using System;
using System.Collections.Generic;

namespace Aras.Server.Core.Configurator
{
  /// <summary>
  /// Interface for a conflict detector
  /// </summary>
  internal interface IConflictDetector : IDisposable
  {
    /// <summary>
    /// Runs a conflict detection algorithm on a given scope
    /// </summary>
    /// <param name="expression">Expression to check for conflicts</param>
    /// <returns>
    /// If a solution to the CSP was found, return a list if conflicting terms
    /// for each scope id.
    /// Else if the CSP was unsolvable, returns null.
    /// </returns>
    IEnumerable<IEnumerable<ClauseSource>> GetConflicts(
      ExpressionBase expression);
  }
}
