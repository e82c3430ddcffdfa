/*
 * Holds an identifier together with its expression as one entry of an expression set; a null
 * expression throws ArgumentNullException, while the id is stored without any check.
 */
using System;

#nullable enable

namespace Aras.Server.Core.Configurator
{
    /// <summary>
    /// Class represents element of Expression Set
    /// </summary>
    internal class ExpressionSetElement
    {
        internal ExpressionSetElement(string id, ExpressionBase expression)
        {
            Id = id;
            Expression = expression ?? throw new ArgumentNullException(nameof(expression));
        }

        internal string Id { get; }

        internal ExpressionBase Expression { get; }
    }
}
