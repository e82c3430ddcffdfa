/*
 * Declares one method that takes a where-clause string and returns a string.
 */
namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IWhereClauseHelper
    {
        string ValidateAndEscapeWhereClause(string whereClause);
    }
}
