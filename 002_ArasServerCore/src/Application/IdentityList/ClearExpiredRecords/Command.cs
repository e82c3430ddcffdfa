/*
 * Runs the expired identity-list database cleanup. Execute hands DatabaseCommand to a new
 * ExclusiveDbCommandInvoker, built with the injected logger and DatabaseCommand.LockKey, together
 * with the database it runs against.
 */
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core.Application.IdentityList.ClearExpiredRecords
{
    class Command
    {
        private readonly DatabaseCommand _databaseCommand;
        private readonly IDatabase _database;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        public Command(DatabaseCommand databaseCommand, IDatabase database, ILogger<Command> logger)
        {
            _databaseCommand = databaseCommand;
            _database = database;
            _logger = logger;
        }

        internal void Execute()
        {
            var executor = new ExclusiveDbCommandInvoker(_logger, DatabaseCommand.LockKey);
            executor.ExecuteAsync(_database, _databaseCommand);
        }
    }
}
