/*
 * Reads the user id to numeric user index mapping for enterprise search from the ES_USERMAPPING
 * table, after asking the server to synchronize that table first.
 */
using System.Collections.Generic;
using Aras.IOM;
using Aras.Server.Core.DBClasses;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch
{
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
            // Synchronization runs before the read on every call, so each load costs a server
            // method call plus reading every row of the table.
            UpdateUserIndexMapping();
            Dictionary<string, int> result = new Dictionary<string, int>();
            string sql = "SELECT USER_ID,USER_INDEX FROM innovator.[ES_USERMAPPING]";
            IInnovatorDataSet innDataSet = _innDatabase.ExecuteSelectCommand(sql);
            foreach (IInnovatorDataSet current in innDataSet.Enumerate())
            {
                string item = current.GetValue<string>("USER_ID");
                int value;
                // Rows whose USER_INDEX does not parse as an int are skipped. A duplicate USER_ID
                // would make Add throw ArgumentException.
                if (int.TryParse(current.GetValue<string>("USER_INDEX"), out value))
                    result.Add(item, value);
            }

            return result;
        }

        private void UpdateUserIndexMapping()
        {
            // Applied with an empty body through the IOM Innovator built from the injected server
            // connection.
            _innovator.applyMethod("ES_SynchronizeUserMappingHandler", string.Empty);
        }
    }
}
