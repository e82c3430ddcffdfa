/*
 * Takes a where clause and returns it validated and escaped.
 */
namespace Aras.Server.Core
{
    internal interface IWhereClauseHelper
    {
        string ValidateAndEscapeWhereClause(string whereClause);
    }
}
