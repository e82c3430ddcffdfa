/*
 * Passes when no edition is configured; otherwise the database engine edition must equal the
 * configured value exactly, case included.
 */
using System;

using Aras.Server.Core;

namespace Aras.Server.Licensing
{
    internal class DatabaseServerEngineEditionRestriction : IRestriction
    {
        private readonly string _databaseServerEdition;
        private readonly IInnovatorDatabase _innovatorDatabase;

        internal DatabaseServerEngineEditionRestriction(IInnovatorDatabase innovatorDatabase, string databaseServerEdition)
        {
            _innovatorDatabase = innovatorDatabase;
            _databaseServerEdition = databaseServerEdition;
        }

        public bool Complete()
        {
            // An empty configured edition places no restriction.
            if (string.IsNullOrEmpty(_databaseServerEdition))
            {
                return true;
            }

            return string.Equals(_databaseServerEdition, _innovatorDatabase.EngineEdition, StringComparison.Ordinal);
        }
    }
}
