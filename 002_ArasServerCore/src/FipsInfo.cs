using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Interfaces;

namespace Aras.Server.Core
{
    /// <summary>
    /// FIPS mode is set per database, by the fipsMode attribute of its DB-Connection entry; a
    /// database without an entry is not in FIPS mode.
    /// </summary>
    internal class FipsInfo : IFipsInfo
    {
        private readonly IDatabase _database;
        private readonly IInnovatorServerConfig _serverConfig;

        public FipsInfo(IDatabase database, IInnovatorServerConfig serverConfig)
        {
            _database = database;
            _serverConfig = serverConfig;
        }

        public bool IsFipsMode => _serverConfig.GetDbConnectionConfig(_database.DatabaseName)?.IsFipsMode ?? false;
    }
}
