using Aras.Server.Core;

namespace Aras.Server.Security
{
    /// <summary>
    /// Gives the permissions of the current database or of a given user.
    /// </summary>
    internal interface IPermissionsProvider
    {
        /// <summary>
        /// Gets equivalent permissions to current state of the database.
        /// If current database is null, returns single Guest permission.
        /// </summary>
        Permissions GetPermissions();

        /// <summary>
        /// Evaluates permissions for user.
        /// </summary>
        Permissions SetPermissions(IInnovatorDatabase db, string userId);
    }
}
