/*
 * Maps a node name (AND, OR, NOT, IMPLICATION, EXACTLY-ONE, AT-LEAST-ONE, AT-MOST-ONE or TERM) to
 * its ExpressionType using the Try pattern. It returns true with the matching value, or false with
 * AND as the output. The ignoreCase flag selects OrdinalIgnoreCase instead of Ordinal, so "and"
 * matches only when the flag is set.
 */
using System;

namespace Aras.Server.Core.Configurator
{
    public static class ExpressionTypeParse
    {
        public static bool TryParseNodeToExpressionType(string nodeName, bool ignoreCase, out ExpressionType expressionType)
        {
            // A null or empty name returns false before any comparison is made.
            if (string.IsNullOrEmpty(nodeName))
            {
                expressionType = ExpressionType.AND;
                return false;
            }

            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            if (nodeName.Equals("AND", comparison))
            {
                expressionType = ExpressionType.AND;
            }
            else if (nodeName.Equals("OR", comparison))
            {
                expressionType = ExpressionType.OR;
            }
            else if (nodeName.Equals("NOT", comparison))
            {
                expressionType = ExpressionType.NOT;
            }
            else if (nodeName.Equals("IMPLICATION", comparison))
            {
                expressionType = ExpressionType.IMPLICATION;
            }
            else if (nodeName.Equals("EXACTLY-ONE", comparison))
            {
                expressionType = ExpressionType.ExactlyOne;
            }
            else if (nodeName.Equals("AT-LEAST-ONE", comparison))
            {
                expressionType = ExpressionType.AtLeastOne;
            }
            else if (nodeName.Equals("AT-MOST-ONE", comparison))
            {
                expressionType = ExpressionType.AtMostOne;
            }
            else if (nodeName.Equals("TERM", comparison))
            {
                expressionType = ExpressionType.Term;
            }
            else
            {
                // AND here is only a placeholder. Because AND is also a real match, callers must
                // check the return value rather than the output.
                expressionType = ExpressionType.AND;
                return false;
            }

            return true;
        }
    }
}
