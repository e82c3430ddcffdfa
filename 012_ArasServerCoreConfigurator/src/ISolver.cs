/*
 * Enumerates results as sequences of ExpressionTerm sequences; the first overload's variable list
 * defaults to null, and the second also takes an extra ExpressionBase condition.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core.Configurator
{
    public interface ISolver : IDisposable
    {
        IEnumerable<IEnumerable<ExpressionTerm>> FindAllCombinations(IList<Variable> selectVariables = null);

        IEnumerable<IEnumerable<ExpressionTerm>> FindAllCombinations(IList<Variable> selectVariables, ExpressionBase additionalCondition);
    }
}
