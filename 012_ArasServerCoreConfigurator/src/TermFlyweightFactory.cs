/*
 * Caches ITerm instances so that equal terms share one object. Each call builds a fresh term
 * through the injected ITermCreator and uses it as a dictionary key. Whether two terms match
 * depends on that term type's Equals and GetHashCode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Aras.Server.Core.Configurator
{
    public class TermFlyweightFactory : ITermFlyweightFactory
    {
        private readonly ITermCreator _termCreator;
        /// <summary>
        /// Key and value are the same instance; a lookup key only needs to equal the stored term to
        /// locate it.
        /// </summary>
        private readonly ConcurrentDictionary<ITerm, ITerm> _cacheableTermStorage;

        public int Count => _cacheableTermStorage.Count;
        public IEnumerable<ITerm> TermEntities => _cacheableTermStorage.Values;

        internal TermFlyweightFactory(ITermCreator termCreator)
        {
            _termCreator = termCreator ?? throw new ArgumentNullException(nameof(termCreator));
            _cacheableTermStorage = new ConcurrentDictionary<ITerm, ITerm>();
        }

        public ITerm GetTerm(TermOperator termOperator, ITermOperand operandLeft, ITermOperand operandRight)
        {
            var newTerm = _termCreator.CreateTerm(termOperator, operandLeft, operandRight);

            // If an equal term is already stored, that instance is returned and newTerm is
            // dropped; otherwise newTerm becomes the cached instance.
            var existingTerm = _cacheableTermStorage.GetOrAdd(
                newTerm,
                (ITerm nonExistingTerm) => { return nonExistingTerm; });

            return existingTerm;
        }

        public bool RemoveTerm(ITerm term)
        {
            return _cacheableTermStorage.TryRemove(term, out var temp);
        }

        public bool RemoveTerm(TermOperator termOperator, ITermOperand operandLeft, ITermOperand operandRight)
        {
            // A fresh term equal to the stored one is enough to locate and remove it.
            var term = _termCreator.CreateTerm(termOperator, operandLeft, operandRight);
            return RemoveTerm(term);
        }

        public void Clear()
        {
            _cacheableTermStorage.Clear();
        }

    }
}
