/*
 * Kinds of expression node: logical connectives, single terms, cardinality constraints and groups.
 */
namespace Aras.Server.Core.Configurator
{
    public enum ExpressionType
    {
        AND,
        OR,
        NOT,
        IMPLICATION,
        Term,
        ExactlyOne,
        AtLeastOne,
        AtMostOne,
        Group
    }
}
