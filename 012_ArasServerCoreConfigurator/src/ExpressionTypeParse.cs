/*
 * Maps an XML element name to an ExpressionType; ExpressionConverter uses it when reading
 * expression XML.
 */
using System;

namespace Aras.Server.Core.Configurator
{
    ///<summary>
    /// Allows to determine which expression can correspond to given xml node.
    ///</summary>
    public static class ExpressionTypeParse
    {
        ///<summary>
        /// Check that some xml node corresponds some expression
        ///</summary>
        ///<returns>
        /// True is success; otherwise false
        ///</returns>
        public static bool TryParseNodeToExpressionType(string nodeName, bool ignoreCase, out ExpressionType expressionType)
        {
            // Null or empty names fail without any comparison.
            if (string.IsNullOrEmpty(nodeName))
            {
                expressionType = ExpressionType.AND;
                return false;
            }
            // ignoreCase selects ordinal case-insensitive comparison, e.g. "exactly-one" matches
            // ExactlyOne only when ignoreCase is true.
            StringComparison strComparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (nodeName.Equals("AND", strComparison))
            {
                expressionType = ExpressionType.AND;
                return true;
            }
            if (nodeName.Equals("OR", strComparison))
            {
                expressionType = ExpressionType.OR;
                return true;
            }
            if (nodeName.Equals("NOT", strComparison))
            {
                expressionType = ExpressionType.NOT;
                return true;
            }
            if (nodeName.Equals("IMPLICATION", strComparison))
            {
                expressionType = ExpressionType.IMPLICATION;
                return true;
            }
            // The cardinality types use hyphenated names, the same ones ExpressionConverter writes
            // when producing XML.
            if (nodeName.Equals("EXACTLY-ONE", strComparison))
            {
                expressionType = ExpressionType.ExactlyOne;
                return true;
            }
            if (nodeName.Equals("AT-LEAST-ONE", strComparison))
            {
                expressionType = ExpressionType.AtLeastOne;
                return true;
            }
            if (nodeName.Equals("AT-MOST-ONE", strComparison))
            {
                expressionType = ExpressionType.AtMostOne;
                return true;
            }
            // A TERM name yields ExpressionType.Term, which ExpressionLogical does not accept as
            // its type.
            if (nodeName.Equals("TERM", strComparison))
            {
                expressionType = ExpressionType.Term;
                return true;
            }
            // On failure the out value is still AND, so a caller that ignores the return value
            // treats unknown names as AND.
            expressionType = ExpressionType.AND;
            return false;
        }
    }
}
