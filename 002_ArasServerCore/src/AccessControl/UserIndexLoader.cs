/*
 * Reads the user id to integer index mapping from the ES_USERMAPPING table. It runs the
 * ES_SynchronizeUserMappingHandler server method first, so the read follows a refresh of that
 * table.
 */
using System.Collections.Generic;
using Aras.IOM;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl;

internal class UserIndexLoader : IUserIndexLoader
{
    private readonly Innovator _innovator;
    private readonly InnovatorDatabase _innDatabase;

    public UserIndexLoader(IServerConnection serverConnection, IDatabase database)
    {
        _innovator = new Innovator(serverConnection);
        _innDatabase = database.InnDatabase;
    }

    public Dictionary<string, int> GetUserMappingFromDb()
    {
        UpdateUserIndexMapping();
        var result = new Dictionary<string, int>();

        var userMapping = _innDatabase.ExecuteSelectCommand("SELECT USER_ID,USER_INDEX FROM innovator.[ES_USERMAPPING]");
        foreach (var row in userMapping.Enumerate())
        {
            string userId = row.GetValue<string>("USER_ID");
            // Rows whose USER_INDEX does not parse as an int are left out. Dictionary.Add throws
            // if the same USER_ID appears twice.
            if (int.TryParse(row.GetValue<string>("USER_INDEX"), out int userIndex))
            {
                result.Add(userId, userIndex);
            }
        }

        return result;
    }

    private void UpdateUserIndexMapping()
    {
        _innovator.applyMethod("ES_SynchronizeUserMappingHandler", string.Empty);
    }
}
