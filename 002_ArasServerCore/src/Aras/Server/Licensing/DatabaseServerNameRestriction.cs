/*
 * Passes when no server name is configured; otherwise the database server name must match the
 * configured name, ignoring case.
 */
using System;

using Aras.Server.Core;

namespace Aras.Server.Licensing
{
    internal class DatabaseServerNameRestriction : IRestriction
    {
        private readonly string _databaseServerName;
        private readonly IInnovatorDatabase _innovatorDatabase;

        internal DatabaseServerNameRestriction(IInnovatorDatabase innovatorDatabase, string databaseServerName)
        {
            _innovatorDatabase = innovatorDatabase;
            _databaseServerName = databaseServerName;
        }

        public bool Complete()
        {
            // An empty configured name places no restriction.
            if (string.IsNullOrEmpty(_databaseServerName))
            {
                return true;
            }

            return string.Equals(_databaseServerName, _innovatorDatabase.DatabaseServerName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
