/*
 * Abstract base for converters that turn an expression into CNF clauses; the constructor rejects
 * null and stores the expression for GetClauses in subclasses to read.
 */
#nullable enable
using System;
using System.Collections.Generic; 

namespace Aras.Server.Core.Configurator
{
    internal abstract class ToCnfConverter
    {
        internal ToCnfConverter(ExpressionBase expression)
        {
            this.expression = expression ?? throw new ArgumentNullException(nameof(expression));
        }

        public abstract IEnumerable<List<ClauseLiteral>> GetClauses();

        internal ExpressionBase expression { get; set; } = null!;
    }
}
