/*
 * Validates and escapes a where clause or an IN condition, returning the escaped text.
 */
namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IWhereClauseValidator
    {
        string ValidateAndEscapeWhereClause(string whereClause);
        string ValidateAndEscapeInCondition(string inCondition);
    }
}
