/*
 * Tests one value against a list of candidate values.
 */
using System.Collections.Generic;

namespace Aras.QueryBuilder
{
    /// <summary>
    /// True when the value equals one of the listed values.
    /// </summary>
    public sealed class InExpression : Expression
    {
        public InExpression(Value value, IList<Value> values)
        {
            Value = value;
            Values = values;
        }

        public Value Value { get; }

        public IList<Value> Values { get; }

        /// <summary>
        /// Visits Value, then each candidate in list order, then this node; with an empty Values
        /// list only Value and the node are visited.
        /// </summary>
        public override void Accept(ExpressionVisitor visitor)
        {
            Value.Accept(visitor);
            foreach (var value in Values)
            {
                value.Accept(visitor);
            }

            visitor.Visit(this);
        }
    }
}
