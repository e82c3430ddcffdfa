/*
 * Shares one ITerm instance per distinct operator and operand triple: GetTerm returns the cached
 * instance, RemoveTerm drops it by instance or by triple, and Clear empties the cache.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.Configurator
{
    public interface ITermFlyweightFactory
    {
        int Count { get; }
        IEnumerable<ITerm> TermEntities { get; }

        ITerm GetTerm(TermOperator termOperator, ITermOperand operandLeft, ITermOperand operandRight);

        bool RemoveTerm(ITerm term);
        bool RemoveTerm(TermOperator termOperator, ITermOperand operandLeft, ITermOperand operandRight);

        void Clear();
    }
}
