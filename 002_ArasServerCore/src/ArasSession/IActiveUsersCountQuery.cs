/*
 * Returns total and active user counts together in one TotalAndActiveUsersCount result.
 */
namespace Aras.Server.Core.ArasSession
{
    internal interface IActiveUsersCountQuery
    {
        TotalAndActiveUsersCount GetTotalAndActiveUsersCount();
    }
}
