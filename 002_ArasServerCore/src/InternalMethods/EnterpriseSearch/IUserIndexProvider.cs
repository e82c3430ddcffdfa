/*
 * Contract that looks up an int by user id; the result is nullable, so callers must handle a
 * missing value.
 */
namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
    internal interface IUserIndexProvider
    {
        int? GetUserIndexById(string userId);
    }
}
