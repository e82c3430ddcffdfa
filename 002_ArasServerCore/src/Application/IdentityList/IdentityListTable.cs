/*
 * Gives the names of the application.IDENTITY_LIST table and its two columns; IdentityListId has
 * the same column name as in IdentityListInfoTable.
 */
namespace Aras.Server.Core.Application.IdentityList
{
    internal static class IdentityListTable
    {
        internal const string Name = "IDENTITY_LIST";
        internal const string Schema = "application";

        internal class Columns
        {
            internal const string IdentityListId = "IDENTITY_LIST_ID";
            internal const string IdentityId = "IDENTITY_ID";
        }
    }
}
