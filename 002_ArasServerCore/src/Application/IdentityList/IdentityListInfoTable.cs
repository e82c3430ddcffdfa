/*
 * Gives the names of the application.IDENTITY_LIST_INFO table and its columns as constants for SQL
 * text, so queries and schema code use the same spelling.
 */
namespace Aras.Server.Core.Application.IdentityList
{
    internal static class IdentityListInfoTable
    {
        internal const string Name = "IDENTITY_LIST_INFO";
        internal const string Schema = "application";

        internal class Columns
        {
            internal const string IdentityListId = "IDENTITY_LIST_ID";
            internal const string LastActivityTime = "LAST_ACTIVITY_TIME";
            internal const string IdentityList = "IDENTITY_LIST";
        }
    }
}
